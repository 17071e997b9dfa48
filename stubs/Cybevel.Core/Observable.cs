// Stand-in for the Cybevel.Core observer pattern: a subject keeps its observers (strongly or
// through weak references) and hands itself to each on NotifyObservers.
using System;
using System.Collections.Generic;

namespace Cybevel.Core
{
    public interface IObserver<T>
    {
        void Update(T value);
    }

    public interface IObservable<T>
    {
        void Subscribe(IObserver<T> observer);
        void Unsubscribe(IObserver<T> observer);
        void WeakSubscribe(IObserver<T> observer);
    }

    public class ObservableDelegate<T> : IObservable<T>
    {
        private readonly List<WeakReference<IObserver<T>>> weakObservers = new List<WeakReference<IObserver<T>>>();
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public void Subscribe(IObserver<T> observer)
        {
            if (!observers.Contains(observer))
                observers.Add(observer);
        }

        public void WeakSubscribe(IObserver<T> observer)
        {
            weakObservers.Add(new WeakReference<IObserver<T>>(observer));
        }

        public void Unsubscribe(IObserver<T> observer)
        {
            observers.Remove(observer);
            weakObservers.RemoveAll(reference => !reference.TryGetTarget(out var target) || target == observer);
        }

        public void NotifyObservers(T value)
        {
            weakObservers.RemoveAll(reference => !reference.TryGetTarget(out _));
            var targets = new List<IObserver<T>>(observers);
            foreach (var reference in weakObservers)
            {
                if (reference.TryGetTarget(out var target))
                    targets.Add(target);
            }
            foreach (var observer in targets)
                observer.Update(value);
        }
    }
}
