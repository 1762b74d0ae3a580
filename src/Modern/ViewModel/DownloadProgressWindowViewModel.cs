using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Kiwi.Client.Modern.ViewModel
{
    /// <summary>
    /// What the download progress window shows.
    /// </summary>
    public class DownloadProgressWindowViewModel : INotifyPropertyChanged
    {
        private string _mediumName;
        private double _percentDone;
        private TimeSpan? _timeRemaining;
        private int _tasksDone;
        private int _tasksWaiting;

        public event PropertyChangedEventHandler PropertyChanged;

        public string MediumName { get => _mediumName; set => Set(ref _mediumName, value); }
        public double PercentDone { get => _percentDone; set => Set(ref _percentDone, value); }
        public TimeSpan? TimeRemaining { get => _timeRemaining; set => Set(ref _timeRemaining, value); }
        public int TasksDone { get => _tasksDone; set => Set(ref _tasksDone, value); }
        public int TasksWaiting { get => _tasksWaiting; set => Set(ref _tasksWaiting, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
