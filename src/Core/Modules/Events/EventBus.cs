using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Kiwi.Client.Modules.Events
{
    /// <summary>
    /// Carries events between the client and its modules.
    /// </summary>
    public class EventBus
    {
        private static readonly object INSTANCE_LOCK = new object();
        private static EventBus _instance;

        public static EventBus Instance
        {
            get { lock (INSTANCE_LOCK) { return _instance ?? (_instance = new EventBus()); } }
        }

        private readonly ISubject<BaseEvent> _events = new Subject<BaseEvent>();

        private EventBus()
        {
        }

        public void SendEvent<T>(string sender, string module, string version, T ev) where T : BaseEvent
        {
            ev.Sender = sender;
            ev.Module = module;
            ev.Version = version;
            _events.OnNext(ev);
        }

        public IObservable<T> AsObservable<T>(SubscribingModules modules) where T : BaseEvent
        {
            return _events.OfType<T>();
        }

        public IDisposable SubscribeToEvent<T>(SubscribingModules modules, Action<T> handler) where T : BaseEvent
        {
            return AsObservable<T>(modules).Subscribe(handler);
        }
    }
}
