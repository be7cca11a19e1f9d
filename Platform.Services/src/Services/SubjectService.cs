/*
 * Wraps one Rx Subject made thread-safe by Subject.Synchronize and forwards OnNext, OnError,
 * OnCompleted and Subscribe to it, so a single instance both publishes values and delivers them to
 * subscribers.
 */
using Platform.DependencyInjection;
using System;
using System.Reactive.Subjects;

namespace Platform.Services
{
    [Singleton(typeof(ISubjectService<>))]
    [Obsolete("Use AsyncEventHandler")]
    public class SubjectService<T> : ISubjectService<T>
    {
        private ISubject<T> InternalSubject;

        public SubjectService()
        {
            InternalSubject = Subject.Synchronize(new Subject<T>());
        }


        /// <summary>
        /// After this or OnError, the subject ignores later OnNext calls.
        /// </summary>
        public void OnCompleted()
        {
            InternalSubject.OnCompleted();
        }

        public void OnError(Exception error)
        {
            InternalSubject.OnError(error);
        }

        public void OnNext(T value)
        {
            InternalSubject.OnNext(value);
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return InternalSubject.Subscribe(observer);
        }
    }
}
