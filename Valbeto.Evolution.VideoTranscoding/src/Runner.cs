using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Valbeto.Evolution.VideoTranscoding
{
    /// <summary>
    /// Runs an executable located next to this assembly, collects its stdout and stderr, and raises
    /// events for each line.
    /// </summary>
    public class Runner : IDisposable
    {
        public string Command { get; private set; }
        public IDictionary<string, string> Arguments { get; private set; }
        public bool StandardErrorAsOutput { get; private set; }

        public event EventHandler<DataReceivedEventArgs> ErrorDataReceived;
        public event EventHandler<DataReceivedEventArgs> OutputDataReceived;

        Process _process;
        AutoResetEvent _outputWait;
        AutoResetEvent _errorWait;
        StringBuilder _output;
        StringBuilder _error;
        
        public Runner(string command, IDictionary<string, string> arguments, bool standardErrorAsOutput = false)
        {
            this.Command = command;
            this.Arguments = arguments;
            this.StandardErrorAsOutput = standardErrorAsOutput;
        }

        public Task<string> RunAsync(int timeoutSeconds, CancellationToken cancellationToken = default(CancellationToken))
        {
            _output = new StringBuilder();
            _error = new StringBuilder();

            var tcs = new TaskCompletionSource<string>();

            // On cancellation the task faults with OperationCanceledException instead of being
            // marked canceled, before the process is killed and the ends of its streams arrive.
            var registration = cancellationToken.Register(() => {
                tcs.TrySetException(new OperationCanceledException($"{Command} execution canceled."));
                ForceExit();
            });

            try
            {
                using (_outputWait = new AutoResetEvent(false))
                using (_errorWait = new AutoResetEvent(false))
                using (_process = new Process
                {
                    StartInfo =
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        FileName = Path.Combine(this.GetCurrentAssemblyDirectory(),this.Command),
                        Arguments = this.GetArgumentString()
                    }
                })
                {
                    _process.OutputDataReceived += Process_OutputDataReceived;
                    _process.ErrorDataReceived += Process_ErrorDataReceived;

                    _process.Start();
                    _process.BeginOutputReadLine();
                    _process.BeginErrorReadLine();

                    // Each wait gets the full timeout, so the total wait can reach three times
                    // timeoutSeconds. The null line marking the end of each stream must
                    // arrive before the collected text is complete.
                    if (_process.WaitForExit(timeoutSeconds * 1000) && _outputWait.WaitOne(timeoutSeconds * 1000) && _errorWait.WaitOne(timeoutSeconds * 1000))
                    {
                        tcs.TrySetResult(StandardErrorAsOutput ? _error.ToString() : _output.ToString());
                    }
                    else
                    {
                        // The timeout is set first, so a Kill that throws because the process has
                        // already exited does not take its place.
                        tcs.TrySetException(new RunnerTimeoutException($"{Command} execution exceeded specified timeout of {timeoutSeconds} seconds."));

                        ForceExit();
                    }
                }
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }

            // The registration ends with the run, so a long-lived token does not keep this
            // runner's callback.
            registration.Dispose();

            // The method blocks until the process ends, so the returned task is already finished
            // when the caller gets it.
            return tcs.Task;
        }

        void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null line signals end of stream; an empty line is output. A handle that is already
            // closed is not signalled, because the run may have ended already.
            if (e.Data == null && _outputWait?.GetSafeWaitHandle()?.IsClosed != true)
            {
                _outputWait?.Set();
            }
            else
            {
                _output?.AppendLine(e.Data);
            }

            this.OutputDataReceived?.Invoke(sender, e);
        }

        void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null && _errorWait?.GetSafeWaitHandle()?.IsClosed != true)
            {
                _errorWait?.Set();
            }
            else
            {
                _error?.AppendLine(e.Data);
            }


            // With StandardErrorAsOutput, stderr lines are raised as output events, which is how
            // FFmpeg progress reaches subscribers.
            if (this.StandardErrorAsOutput)
            {
                this.OutputDataReceived?.Invoke(sender, e);
            }
            else
            {
                this.ErrorDataReceived?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Kills the process only: disposing it here would drop the ends of its streams, which
        /// RunAsync still waits for. RunAsync disposes it when the run ends.
        /// </summary>
        public void ForceExit()
        {
            _process?.Kill();
        }

        string GetArgumentString()
        {
            // Example: {"i":"\"a\""}, {"":"\"b\""} becomes -i "a" "b" ; an empty key emits only
            // the value.
            return string.Join(string.Empty, this.Arguments?.Select(arg => (string.IsNullOrEmpty(arg.Key) ? "" : "-" + arg.Key + " ") + arg.Value + " ")?.ToArray());
        }

        string GetCurrentAssemblyDirectory()
        {
            // CodeBase is a URI, so it is unescaped to get a file system path.
            return Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path));
        }

        public void Dispose()
        {
            if (_process != null)
            {
                _process.OutputDataReceived -= Process_OutputDataReceived;
                _process.ErrorDataReceived -= Process_ErrorDataReceived;

                _process.Dispose();
                _process = null;
            }

            if (_errorWait != null)
            {
                _errorWait.Dispose();
                _errorWait = null;
            }

            if (_outputWait != null)
            {
                _outputWait.Dispose();
                _outputWait = null;
            }
        }
    }
}
