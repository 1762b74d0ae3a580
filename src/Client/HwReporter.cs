using System;
using System.Threading;
using System.Threading.Tasks;
using Kiwi.Client.Common.Shared.Reporter;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;

namespace Kiwi.Client.Client
{
	/// <summary>
	/// Handles Report transport
	/// </summary>
	internal class HwReporter
	{

		private const string REPORTER_THREAD_NAME = "SendHwReportAsyncDelayed";

		/// <summary>
		/// Creates Report in a Task after a specified delay
		/// </summary>
		public Task SendHwReportAsyncDelayed(int delayMs, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNew(() =>
			{
				Thread.CurrentThread.Name = REPORTER_THREAD_NAME;
				if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(delayMs)))
				{
					return;
				}

				SendHwReport(cancellationToken);
			}, cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Creates Report in a Task without delay
		/// </summary>
		public Task SendHwReportAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			return SendHwReportAsyncDelayed(0, cancellationToken);
		}

		public void SendHwReport(CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested) return;

			var report = new Reporter().CreateReport();

			if (cancellationToken.IsCancellationRequested) return;

			SendHwReport(report);
		}

		/// <summary>
		/// Sends HW report trough EventBus
		/// </summary>
		private void SendHwReport(Report report)
		{
			EventBus.Instance.SendEvent("client", "client", "1", new KiwiHwReportEvent(report));
		}

	}
}
