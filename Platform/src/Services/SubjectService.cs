/*
 * Relays values from producers to subscribers through one Rx subject.
 */
namespace Platform.Services
{
    using System;
    using System.Reactive.Subjects;

    public class SubjectService<T> : ISubjectService<T>
    {
        private ISubject<T> InternalSubject;

        public SubjectService()
        {
            // Synchronize serializes OnNext, OnError and OnCompleted, so values pushed from
            // several threads reach observers one at a time.
            InternalSubject = Subject.Synchronize(new Subject<T>());
        }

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
            var result = InternalSubject.Subscribe(observer);
            return result;
        }
    }
}
