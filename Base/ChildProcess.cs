using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Base
{
    /// <summary>
    /// Takes charge of a started child so that it does not outlive this process: disposing the
    /// returned handle ends the child.
    /// </summary>
    public interface IProcessReaper
    {
        IDisposable ReapProcess(int parentpid, int childpid);
    }

    public static class ProcessReaperInfo
    {
        /// <summary>
        /// The reaper executable: $ELDELIN_PROCESS_REAPER when set, else "processreaper" beside the
        /// program.
        /// </summary>
        public static string Exe
        {
            get
            {
                string exe = Environment.GetEnvironmentVariable("ELDELIN_PROCESS_REAPER");
                if (!string.IsNullOrEmpty(exe))
                {
                    return exe;
                }
                return Path.Combine(AppContext.BaseDirectory, "processreaper");
            }
        }
    }

    public class ChildProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public bool UseShellExecute { get; set; }
        public bool CreateNoWindow { get; set; }
        public bool RedirectStandardInput { get; set; }
        public bool RedirectStandardOutput { get; set; }
        public bool RedirectStandardError { get; set; }
        /// <summary>
        /// Hand the child to ChildProcess.ProcessReaper, when one is set, so it ends with this
        /// process. On by default.
        /// </summary>
        public bool EnableProcessReaper { get; set; } = true;
    }

    /// <summary>
    /// A child process on System.Diagnostics.Process.
    /// </summary>
    public class ChildProcess : IDisposable
    {
        /// <summary>
        /// True (the default): Arguments is split into words the way a Unix shell does (blanks
        /// separate, '...' and "..." quote, backslash escapes). False: .NET's own rules apply.
        /// </summary>
        public static bool UseUnixChildProcess { get; set; } = true;

        public static IProcessReaper ProcessReaper { get; set; }

        [ThreadStatic]
        static bool _inreaper;

        Process _process;
        IDisposable _reaperhandle;

        public ChildProcess()
        {
            StartInfo = new ChildProcessStartInfo();
        }

        public ChildProcessStartInfo StartInfo { get; private set; }

        public Stream StandardOutput
        {
            get { return _process.StandardOutput.BaseStream; }
        }

        public Stream StandardError
        {
            get { return _process.StandardError.BaseStream; }
        }

        public int ExitCode
        {
            get { return _process.ExitCode; }
        }

        public void Start()
        {
            var psi = new ProcessStartInfo
            {
                FileName               = StartInfo.FileName,
                UseShellExecute        = StartInfo.UseShellExecute,
                CreateNoWindow         = StartInfo.CreateNoWindow,
                RedirectStandardInput  = StartInfo.RedirectStandardInput,
                RedirectStandardOutput = StartInfo.RedirectStandardOutput,
                RedirectStandardError  = StartInfo.RedirectStandardError,
            };
            if (UseUnixChildProcess)
            {
                foreach (string word in _SplitWords(StartInfo.Arguments ?? ""))
                {
                    psi.ArgumentList.Add(word);
                }
            }
            else
            {
                psi.Arguments = StartInfo.Arguments ?? "";
            }

            _process = Process.Start(psi);

            // A child started by the reaper itself is never handed back to it.
            if (StartInfo.EnableProcessReaper && ProcessReaper != null && !_inreaper)
            {
                _inreaper = true;
                try
                {
                    _reaperhandle = ProcessReaper.ReapProcess(Environment.ProcessId, _process.Id);
                }
                catch (Exception e)
                {
                    Log.WriteWarning(string.Format("[childprocess] no reaper for {0} (pid {1}): {2}", StartInfo.FileName, _process.Id, e.Message));
                }
                finally
                {
                    _inreaper = false;
                }
            }
        }

        public void WaitForExit()
        {
            _process.WaitForExit();
        }

        /// <summary>
        /// Closes a redirected standard input and disposes the reaper handle, which ends a reaped
        /// child; a child without a reaper keeps running.
        /// </summary>
        public void Dispose()
        {
            if (_process != null)
            {
                if (StartInfo.RedirectStandardInput)
                {
                    try
                    {
                        _process.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                    }
                }
                if (_reaperhandle != null)
                {
                    _reaperhandle.Dispose();
                    _reaperhandle = null;
                }
                _process.Dispose();
                _process = null;
            }
        }

        static List<string> _SplitWords(string s)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool inword = false;
            char quote = '\0';

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quote == '\'')
                {
                    if (c == '\'')
                        quote = '\0';
                    else
                        word.Append(c);
                }
                else if (quote == '"')
                {
                    if (c == '"')
                        quote = '\0';
                    else if (c == '\\' && i + 1 < s.Length && (s[i + 1] == '"' || s[i + 1] == '\\'))
                        word.Append(s[++i]);
                    else
                        word.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (inword)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inword = false;
                    }
                }
                else
                {
                    inword = true;
                    if (c == '\'' || c == '"')
                        quote = c;
                    else if (c == '\\' && i + 1 < s.Length)
                        word.Append(s[++i]);
                    else
                        word.Append(c);
                }
            }
            if (inword)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
