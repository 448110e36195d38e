/*
 * Starts the process-reaper executable with the child pid as its only argument and standard input
 * redirected, then returns the running ChildProcess as the disposable handle.
 */
using System;
using System.Net.Sockets;
using Zalsabex.Moo;

using Base;

namespace Eldelin
{
    public class StandaloneProcessReaper : IProcessReaper {
        public IDisposable ReapProcess(int parentpid, int childpid) {
            var p = new ChildProcess {
                StartInfo = {
                    FileName               = ProcessReaperInfo.Exe,
                    RedirectStandardInput  = true,
                    Arguments               = childpid.ToString(),
                }
            };

            p.Start();

            return p;
        }
    }
}
