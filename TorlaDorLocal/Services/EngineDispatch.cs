using System;

namespace TorlaDor.Local.Services;

/// <summary>
/// Runs an engine operation without freezing the UI. Inside the WPF app it is
/// dispatched off the UI thread with <see cref="System.Threading.Tasks.Task.Run{TResult}(System.Func{TResult})"/>.
/// In a bare (non-WPF) context the work runs inline — there is no UI thread to free.
/// </summary>
public static class EngineDispatch
{
    public static System.Threading.Tasks.Task<T> Run<T>(Func<System.Threading.Tasks.Task<T>> work) =>
        System.Windows.Application.Current is not null ? System.Threading.Tasks.Task.Run(work) : work();
}
