/*
 * Holds whether devices are remembered, as a data-contract serializable value that notifies its
 * observers on every assignment, even when the value is unchanged.
 */
using Cybevel.Core;
using System.Runtime.Serialization;

namespace XNDashboard.Settings.Application
{
    [DataContract]
    class Settings : IObservable<Settings>
    {
        private ObservableDelegate<Settings> observableDelegate;

        [DataMember]
        private bool rememberDevices;
        public bool RememberDevices
        {
            get => rememberDevices;
            set { rememberDevices = value; observableDelegate.NotifyObservers(this); }
        }

        public Settings()
        {
            // Created before RememberDevices is set below, because the setter notifies through
            // this delegate and would otherwise dereference null.
            this.observableDelegate = new ObservableDelegate<Settings>();

            RememberDevices = false;
        }

        public void Subscribe(IObserver<Settings> observer)
        {
            observableDelegate.Subscribe(observer);
        }

        public void Unsubscribe(IObserver<Settings> observer)
        {
            observableDelegate.Unsubscribe(observer);
        }

        public void WeakSubscribe(IObserver<Settings> observer)
        {
            observableDelegate.WeakSubscribe(observer);
        }
    }
}
