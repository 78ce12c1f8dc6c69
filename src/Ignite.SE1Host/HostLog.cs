using System;
using System.IO;
using System.Text;
using Ignite.SE1;

namespace Ignite.SE1Host
{
    /// <summary>
    /// The host's log, for plugins and the host's own messages. Records go to the console and
    /// to a file in the given logs folder.
    /// </summary>
    internal sealed class HostLog : IServerLog
    {
        private readonly StreamWriter _file;
        private readonly string _prefix;
        private readonly object _gate = new object();

        public HostLog(string logsPath, string prefix = null)
        {
            _prefix = prefix;
            try
            {
                Directory.CreateDirectory(logsPath);
                var name = Path.Combine(logsPath, $"ignite-se1-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                // FileShare.ReadWrite lets the file be read while the host holds it open.
                // AutoFlush puts each record on disk as it is written. Two hosts started in the
                // same second get the same name and append to one file.
                _file = new StreamWriter(new FileStream(name, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                    new UTF8Encoding(false))
                { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Without a log file the host still runs, just without a file.
                Console.Error.WriteLine($"Ignite could not open its log file in {logsPath}: {e.Message}");
            }
        }

        private HostLog(HostLog parent, string prefix)
        {
            // Children share the parent's writer and its lock, so records from every prefixed log
            // never interleave inside one StreamWriter.
            _gate = parent._gate;
            _file = parent._file;
            _prefix = prefix;
        }

        /// <summary>A log that writes to the same places, with its records prefixed by <paramref name="name"/>.</summary>
        public HostLog For(string name) => new HostLog(this, name);

        /// <inheritdoc />
        public void Info(string message) => Write("INFO", message, null);

        /// <inheritdoc />
        public void Warn(string message) => Write("WARN", message, null);

        /// <inheritdoc />
        public void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

        /// <inheritdoc />
        public void Debug(string message) => Write("DEBUG", message, null);

        private void Write(string level, string message, Exception exception)
        {
            // Formatting is done before taking the lock so the lock covers only the writes, e.g.
            // "14:02:09 [WARN] [Foo] slow".
            var text = _prefix == null ? message : $"[{_prefix}] {message}";
            if (exception != null) text += Environment.NewLine + exception;
            var line = $"{DateTime.Now:HH:mm:ss} [{level}] {text}";
            lock (_gate)
            {
                try
                {
                    Console.WriteLine(line);
                    // _file is null when the constructor could not open it; records then go to the
                    // console only.
                    _file?.WriteLine(line);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // The log is not worth losing a server over.
                }
            }
        }
    }
}
