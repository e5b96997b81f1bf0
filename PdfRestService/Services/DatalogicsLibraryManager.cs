using Datalogics.PDFL;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Path = System.IO.Path;

namespace PdfRestService.Services
{
    /// <summary>
    /// Thread-safe coordinator for Datalogics Library operations.
    /// 
    /// Architecture:
    /// - Limits the number of concurrent library operations with a semaphore
    /// - Each acquired scope creates its own Library instance and disposes it on release
    /// </summary>
    public sealed class DatalogicsLibraryManager : IDisposable
    {
        private static readonly Lazy<DatalogicsLibraryManager> _instance = new(() => new DatalogicsLibraryManager());
        /// <summary>
        /// Static rather than per instance, because LibraryScope is nested and uses it for every
        /// Library it creates or disposes.
        /// </summary>
        private static readonly object _libraryLifecycleLock = new();

        private readonly SemaphoreSlim _operationSemaphore;
        private readonly Microsoft.Extensions.Logging.ILogger<DatalogicsLibraryManager>? _logger;
        private bool _disposed = false;

        public static DatalogicsLibraryManager Instance => _instance.Value;

        private DatalogicsLibraryManager()
        {
            // The initial and maximum counts are equal, so every slot starts free. For example, 8
            // processors allow 16 operations at once.
            _operationSemaphore = new SemaphoreSlim(Environment.ProcessorCount * 2, Environment.ProcessorCount * 2);
        }

        public void SetLogger(Microsoft.Extensions.Logging.ILogger<DatalogicsLibraryManager> logger)
        {
            _ = _logger;
        }

        public async Task<T> ExecuteOperationAsync<T>(
            Func<Task<T>> operation,
            CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DatalogicsLibraryManager));

            // The slot is taken before the try block, so a cancelled wait never reaches the
            // finally and never releases a slot it did not get.
            await _operationSemaphore.WaitAsync(cancellationToken);
            try
            {
                return await operation();
            }
            catch (LibraryException libEx)
            {
                _logger?.LogError(libEx, "Datalogics LibraryException in operation: {Message} (Code: {Code})", 
                    libEx.Message, libEx.ErrorCode);
                // Rethrows after logging so callers still see the original LibraryException and
                // its stack.
                throw;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unexpected exception during PDF operation");
                throw;
            }
            finally
            {
                // Runs on success and on any exception, so each completed wait gives back exactly
                // one slot.
                _operationSemaphore.Release();
            }
        }

        /// <summary>
        /// Acquires a slot for library operations and creates a Library instance for it.
        /// Use this when performing multiple library operations in sequence (like batch processing).
        /// The returned IDisposable disposes the Library and releases the semaphore when disposed.
        /// </summary>
        public IDisposable Acquire()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DatalogicsLibraryManager));

            // Blocks the calling thread until a slot is free and cannot be cancelled. The caller
            // must dispose the returned scope to give the slot back.
            _operationSemaphore.Wait();
            return new LibraryScope(_operationSemaphore);
        }

        public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DatalogicsLibraryManager));

            await _operationSemaphore.WaitAsync(cancellationToken);
            return new LibraryScope(_operationSemaphore);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                _operationSemaphore?.Dispose();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error disposing DatalogicsLibraryManager");
            }
            finally
            {
                // Set even when disposing the semaphore throws, so later calls are rejected rather
                // than using a half-disposed semaphore.
                _disposed = true;
            }
        }

        private sealed class LibraryScope : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;
            private readonly Library _threadLibrary; // Thread-local library for consistent context
            private int _released;
            private static readonly List<string> FontPaths;

            public LibraryScope(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;

                // Create thread-local Library for this operation
                lock (_libraryLifecycleLock)
                {
                    // Creation shares the same static lock as disposal, so no Library is created
                    // while another is being disposed, across every scope.
                    try
                    {
                        _threadLibrary = new Library(FontPaths, (LibraryFlags)0x10000);
                    }
                    catch
                    {
                        // No scope is handed out, so nothing else gives the slot back.
                        semaphore.Release();
                        throw;
                    }
                }
            }

            /// <summary>
            /// Runs once per process, so every scope shares the same font folder list.
            /// </summary>
            static LibraryScope()
            {
                var paths = new List<string>();

                // Add Windows system fonts
                var windowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                paths.Add(Path.Combine(windowsFonts));

                // Add Datalogics built-in fonts folder
                var baseDir = AppContext.BaseDirectory;
                paths.Add(Path.Combine(baseDir, "Resources", "Font"));

                FontPaths = paths;
            }

            public void Dispose()
            {
                // Only the first call sees 0 here, so the Library is disposed and the slot
                // returned exactly once even if Dispose runs repeatedly or from several threads.
                if (Interlocked.Exchange(ref _released, 1) == 0) // Prevent double-Dispose
                {
                    lock (_libraryLifecycleLock)
                    {
                        try
                        {
                            _threadLibrary.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    // Released outside the lock so a waiting caller cannot take the slot while
                    // this Library is still being torn down. Without this call the slot is lost
                    // for the life of the process.
                    _semaphore.Release();
                }
            }
        }
    }
}
