/*
 * An obsolete interface that adds nothing to ISubject<T>.
 */
using System;
using System.Reactive.Subjects;

namespace Platform.Services
{
    [Obsolete("Use AsyncEventHandler")]
    public interface ISubjectService<T> : ISubject<T>
    {
    }
}
