/*
 * Checks an update server for a newer build, downloads the offered disk image, and installs it.
 * Installing writes and runs a bash script that copies the image's app Contents into an update
 * folder inside the running bundle. Control passes from ScanOnce or the ScanInBackground timer to
 * UpdateAvailable, then from DownloadUpdate to DownloadCompleted, then from InstallUpdate to
 * InstallCompleted or InstallFailed. Scan and download events are posted back to the thread
 * captured at each call; install results are raised on the worker thread. Shared state is the
 * static query suffix built by SetVar and the last version announced by the timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Base;
using OSXUtils;

/*
 * In general we do all the network and command-execution in the background, and send updates to the
 * user via the main thread.
 */

namespace Eldelin
{
	/*
	 * Updater
	 * 
	 * This little state machine goes through 3 steps:
		*  - find update:
		*      Asks the update server if there is an update available, and what it is
		*
		*  - download update:
		*      Downloads the update package from <url>
		*
		*  - install update:
		*      Runs the update.sh script to install the update
	 */
	public class Updater
	{
		/// <summary>
		/// Built once, by Singleton's static constructor, the first time Instance is read.
		/// </summary>
		public static Updater Instance { get { return Singleton.instance; } }

		public static bool ConfigIsHeadless { get; set; }

		/// <summary>
		/// The single background scan timer; each ScanInBackground call disposes the previous one
		/// and replaces it.
		/// </summary>
		private Timer _timer;

		/// <summary>
		/// The version last announced by the timer path. It suppresses repeat announcements until
		/// ResetUpdate clears it.
		/// </summary>
		private Version _lastupdateversion = null;

		/// <summary>
		/// Accumulated "&amp;key=value" pairs from SetVar, appended to the end of every update
		/// query URL.
		/// </summary>
		private static string __urlvars = "";
		/// <summary>
		/// Looked up from the Bits setting on each use, with the literal passed as GetString's
		/// default.
		/// </summary>
		private static string _updater_url { get { return Bits.Get("zalsabex.broker.update_url").GetString("https://updates.example/update/"); } }

		/// <summary>
		/// Appends rather than replaces: SetVar("a","1") then SetVar("b","2") gives
		/// "&amp;a=1&amp;b=2", and a repeated key is sent twice.
		/// </summary>
		public static void SetVar(string key, string val)
		{
			__urlvars = String.Concat(__urlvars, "&", key.UrlEncode(), "=", val.UrlEncode());
		}

		public event UpdateAvailableDelegate UpdateAvailable;
		public event UpdateNotNeededDelegate UpdateNotNeeded;
		public event ScanFailedDelegate ScanFailed;

		public void ScanOnce(string serial, string userid, string coredeviceid, string deviceid, string branding, string desired_branch, Version version)
		{
			// Captured so the events below run on the caller's thread rather than the pool thread.
			CallingThread cx = CallingThread.Current;

			ThreadUtil.QueueUserWorkItem(delegate(object o)
			{
				try
				{
					WebUpdate update = null;

					try
					{
						// Uses Debug.Product for the product. Unlike the timer path, it does not
						// compare the result with _lastupdateversion, so the same update is
						// reported on every call.
						WebUpdate.CheckForUpdate(serial, userid, coredeviceid, deviceid, Debug.Product, branding, desired_branch, version, out update);
					}
					catch (Exception ex)
					{
						// A query failure raises only ScanFailed; the return skips
						// UpdateNotNeeded.
						if (ScanFailed != null)
							cx.Post(() => ScanFailed(ex), null, null);

						return;
					}

					// A null update means the server answered 204 (no update), so UpdateNotNeeded
					// is posted.
					if (update != null)
					{
						if (UpdateAvailable != null)
							cx.Post(() => UpdateAvailable(update), null, null);
					}
					else
					{
						if (UpdateNotNeeded != null)
							cx.Post(() => UpdateNotNeeded(), null, null);
					}
				}
				catch (Exception e)
				{
					// Catches anything else thrown on the worker, such as from Post, and only logs
					// it.
					Log.WriteException("[base/updater]", e);
				}
			});
		}

		/// <summary>
		/// The first check runs one interval after the call, then once per interval.
		/// </summary>
		public void ScanInBackground(GetApplicationInfoDelegate getinfo_cb, TimeSpan interval)
		{
			CallingThread cx = CallingThread.Current;

			if (_timer != null)
			{
				_timer.Dispose();
			}

			_timer = new Timer(state =>
			{
				string serial, userid, coredeviceid, deviceid, product, branding, desired_branch;
				Version version;

				// Called on every tick, so changes to serial, user or branch are picked up.
				// Returning false skips that tick without raising any event.
				if (!getinfo_cb(out serial, out userid, out coredeviceid, out deviceid, out product, out branding, out desired_branch, out version))
					return;

				Log.WriteDebug(String.Format("ScanInBackground timer callback. serial: {0}, userid: {1}, product: {2}, branding: {3}, desired_branch: {4}, version: {5}",
					serial, userid, product, branding, desired_branch, version));

				WebUpdate update = null;
				try
				{
					WebUpdate.CheckForUpdate(serial, userid, coredeviceid, deviceid, product, branding, desired_branch, version, out update);
				}
				catch (Exception ex)
				{
					if (ScanFailed != null)
						cx.Post(() => ScanFailed(ex), null, null);

					return;
				}

				// Announces only if nothing has been announced since the last reset, or if the
				// update is newer than both the last announced version and the running one.
				// Example: running 100, offered 105, then 105 again, then 110. That gives
				// UpdateAvailable, then UpdateNotNeeded, then UpdateAvailable. The first
				// announcement does not compare with the running version.
				if (update != null && (_lastupdateversion == null || (update.Version.MachineValue > _lastupdateversion.MachineValue && update.Version.MachineValue > version.MachineValue)))
				{
					_lastupdateversion = update.Version;

					if (UpdateAvailable != null)
						cx.Post(() => UpdateAvailable(update), null, null);
				}
				else
				{
					if (UpdateNotNeeded != null)
						cx.Post(() => UpdateNotNeeded(), null, null);
				}
			}, null, (int)interval.TotalMilliseconds, (int)interval.TotalMilliseconds);
		}

		public event DownloadCompletedDelegate DownloadCompleted;
		public event DownloadProgressChangedDelegate DownloadProgressChanged;
		public event DownloadFailedDelegate DownloadFailed;

		public void ResetUpdate()
		{
			// Lets the next timer tick announce a version it has already announced.
			_lastupdateversion = null;
		}

		/// <summary>
		/// Passes the current handler delegates by value, so handlers added after this call get no
		/// events for this download. Anything other than a WebUpdate throws ArgumentException.
		/// </summary>
		public void DownloadUpdate(Update update)
		{
			if (update is WebUpdate)
			{
				var wu = update as WebUpdate;

				wu.Download(DownloadCompleted, DownloadFailed, DownloadProgressChanged);
			}
			else
			{
				throw new ArgumentException("update");
			}

		}

		public event InstallCompletedDelegate InstallCompleted;
		public event InstallFailedDelegate InstallFailed;

		/// <summary>
		/// Runs on a worker thread. A not-downloaded or non-WebUpdate argument throws inside the
		/// outer try and is only logged, without raising InstallFailed.
		/// </summary>
		public void InstallUpdate(Update update)
		{
			ThreadUtil.QueueUserWorkItem(delegate(object o)
			{
				try
				{
					if (!update.IsDownloaded)
						throw new InvalidOperationException("update must be downloaded before it can be installed");

					WebUpdate wu = (WebUpdate)update;

					// Stays -1 unless bash runs and exits, so a start failure is never taken for
					// success.
					int exitcode = -1;
					try
					{
						Log.WriteInfo("[base/updater] Installing update");

						string bp = CFBundle.MainBundlePath;
						// Prepares the path for single-quoted shell strings by turning each quote
						// into '\'' (close, escaped quote, reopen); for example, /A/x'y.app is
						// written as '/A/x'\''y.app'.
						var bundlepath = bp.Replace("'", "'\\''");

						// The folder holding the downloaded image; the script and the mount point
						// are both created there.
						var workdir = Path.GetDirectoryName(wu.PathOnDisk).Replace("'", "'\\''");

						var diskimgpath = wu.PathOnDisk.Replace("'", "'\\''");

						Log.WriteDebug("[base/updater] Installing update: " + wu.PathOnDisk);

						var s = new StringBuilder();
						// set -x traces each command to stderr, which is forwarded to the trace
						// log below.
						s.AppendLine( "set -x" );
						s.AppendLine( "" );
						// Runs on any exit, success or failure. It ejects and removes the mount
						// point, deletes the disk image and the script itself ($0), and keeps the
						// exit status of the step that stopped the script.
						s.AppendLine( "function cleanup {" );
						s.AppendLine( "  exitcode=$?" );
						s.AppendLine( "  hdiutil eject roonupdate" );
						s.AppendLine( "  rm -r roonupdate" );
						s.AppendLine( "  rm '" + diskimgpath + "'" );
						s.AppendLine( "  rm $0" );
						s.AppendLine( "  exit $exitcode" );
						s.AppendLine( "}" );
						s.AppendLine( "trap cleanup EXIT" );
						s.AppendLine( "" );
						// Each step exits with its own code, 1 to 8, so the logged exit code shows
						// where the script stopped; for example, 6 means the copy of Contents
						// failed.
						s.AppendLine( "cd '" + workdir + "' || exit 1" );
						// Clears a mount or folder left by an earlier run; errors are discarded
						// because there usually is none.
						s.AppendLine( "hdiutil eject roonupdate 2>/dev/null" );
						s.AppendLine( "rm -r roonupdate 2>/dev/null" );
						s.AppendLine( "mkdir roonupdate || exit 2" );
						s.AppendLine( "" );
						s.AppendLine( "hdiutil attach -mountpoint roonupdate '" + diskimgpath + "' || exit 3" );
						s.AppendLine( "ls -l roonupdate" );
						s.AppendLine( "ls -l '" + bundlepath + "'" );
						// The copy is staged in update.tmp and only renamed to update after it
						// succeeds, so an existing update folder is replaced only by a complete
						// copy.
						s.AppendLine( "rm -fr '"+bundlepath+"'/update.tmp || exit 4" );
						s.AppendLine( "mkdir '"+bundlepath+"'/update.tmp || exit 5" );
						s.AppendLine( "cp -a roonupdate/*.app/Contents '"+bundlepath+"'/update.tmp/ || exit 6" );
						s.AppendLine( "rm -fr '"+bundlepath+"'/update || exit 7" );
						s.AppendLine( "mv '"+bundlepath+"'/update.tmp '"+bundlepath+"'/update || exit 8" );
						s.AppendLine( "" );

						var updateshpath = Path.Combine(workdir, "update.sh");
						File.WriteAllText(updateshpath, s.ToString());

						Log.WriteDebug("[base/updater] bp = " + bp);
						Log.WriteDebug("[base/updater] bundlepath = " + bundlepath);
						Log.WriteDebug("[base/updater] workdir = " + workdir);
						Log.WriteDebug("[base/updater] prepared update script '{0}':\n{1}", updateshpath, s.ToString());

						// Only runs the script when the escaped bundle path ends in ".app";
						// otherwise InstallFailed is raised and no process starts.
						if (bundlepath == null || !bundlepath.EndsWith(".app"))
						{
							InstallFailed(update, new Exception("unexpected bundlepath: " + bundlepath));
							return;
						}

						// this will block until the install is complete. We should be attached to and outliving our parent.
						using (ChildProcess updater = new ChildProcess())
						{
							// bash is given the script path in double quotes, so spaces in the
							// path stay one argument.
							updater.StartInfo.FileName = "/bin/bash";
							updater.StartInfo.Arguments = "\"" + updateshpath + "\"";
							updater.StartInfo.RedirectStandardOutput = true;
							updater.StartInfo.RedirectStandardError = true;
							updater.StartInfo.EnableProcessReaper = false;

							Log.WriteDebug("[base/updater] executing {0} {1}", updater.StartInfo.FileName, updater.StartInfo.Arguments);
							updater.Start();

							// Both redirected streams are forwarded line by line to the trace log,
							// tagged by stream.
							Utils.DumpProcessStream(updater.StandardError, line => Log.WriteTrace("[base/updater stderr] " + line.TrimEnd()));
							Utils.DumpProcessStream(updater.StandardOutput, line => Log.WriteTrace("[base/updater stdout] " + line.TrimEnd()));

							Log.WriteDebug("[base/updater] waiting for update.sh to exit");
							updater.WaitForExit();
							exitcode = updater.ExitCode;

							Log.WriteDebug("[base/updater] update.sh exited with {0}", exitcode);
						}
					}
					catch (Exception e)
					{
						// Failures writing the script or starting bash are reported through
						// InstallFailed.
						InstallFailed(update, e);
						return;
					}

					// Only exit code 0 marks the update installed; any other code, including -1,
					// raises InstallFailed with that code in the message.
					if (exitcode == 0)
					{
						wu.IsInstalled = true;
						InstallCompleted(update);
					}
					else
					{
						InstallFailed(update, new Exception("update installer exited with " + exitcode));
					}
				}
				catch (Exception e)
				{
					Log.WriteException("[base/updater]", e);
				}
			});
		}

		private Updater()
		{
		}

		/// <summary>
		/// An update described by the server's line-based key=value reply. PathOnDisk stays null
		/// until a download succeeds, which is what IsDownloaded reports.
		/// </summary>
		private class WebUpdate : Update
		{
			public UpdatePriority Priority { get; private set; }
			public UpdateType Type { get; private set; }
			public Version Version { get; private set; }
			public string Product { get; private set; }
			public string DownloadUrl { get; private set; }
			public string PathOnDisk { get; private set; }

			public bool IsDownloaded { get { return PathOnDisk != null; } }
			public bool IsInstalled { get; set; }

			/// <summary>
			/// Returns true with the update on HTTP 200, and false with null on 204. Other statuses
			/// or an unparsable reply throw to the caller, which raises ScanFailed.
			/// </summary>
			public static bool CheckForUpdate(string serial, string userid, string coredeviceid, string deviceid, string product, string branding, string desired_branch, Version version, out WebUpdate update)
			{
				// Null userid or coredeviceid are sent as empty. curbranch comes from the running
				// version and branch from desired_branch.
				string queryUrl = string.Format(_updater_url + "?v=2&serial={0}&userid={1}&platform={2}&product={3}&branding={4}&curbranch={5}&version={6}&branch={7}&coredeviceid={8}&deviceid={9}&osversion={10}&os64bit={11}", 
					serial.UrlEncode(), (userid ?? "").UrlEncode(), Base.Utils.Platform.UrlEncode(), product.UrlEncode(), branding.UrlEncode(), 
					version.Branch.UrlEncode(), version.MachineValue.ToString().UrlEncode(), desired_branch.UrlEncode(), (coredeviceid ?? "").UrlEncode(),
					deviceid.UrlEncode(), Base.Utils.OSVersion.UrlEncode(), Environment.Is64BitOperatingSystem ? "true" : "false");

				// Caller-set pairs from SetVar go last, after the fixed parameters.
				queryUrl += Updater.__urlvars;

				Log.WriteDebug("[base/updater] Checking for updates: " + queryUrl);
				WebUpdate res = new WebUpdate();

				if (res.Load(queryUrl))
				{
					update = res;
					update.Product = product;
					return true;
				}
				else
				{
					update = null;
					return false;
				}
			}

			private WebUpdate() {}

            /// <summary>
            /// Read on every Load. Its GetBool default of true selects the EasyHttp path, and false
            /// selects LoadOld.
            /// </summary>
            static Bit _bit_use_easyhttp = Bits.Get("zalsabex.base.updater_uses_easyhttp");


            private bool Load(string updateurl)
            {
                if (!_bit_use_easyhttp.GetBool(true))
                {
                    return LoadOld(updateurl);
                }

                // Blocks on Result, so Load is synchronous on the scanning thread, with a one-hour
                // request timeout.
                HttpResult result = EasyHttp.GetAsync(new EasyHttp.Params { Url = updateurl, UserAgent = UserAgentStrings.ZalsabexInternal, TimeOut = TimeSpan.FromHours( 1 )  }, default(CancellationToken)).Result;

                try
                {
                    if (result.StatusCode == 200)
                    {
                        using (var stream = new StringReader(result.GetStringAsync().Result))
                        {
                            int version = -1;
                            string displayversion = null;
                            string branch = null;
                            string line;

                            while ((line = stream.ReadLine()) != null)
                            {
                                line = line.Trim();

                                Log.WriteDebug("[base/updater] Update response: " + line);

                                // Keys are matched as case-sensitive prefixes of the trimmed line.
                                // Unknown lines are ignored, and a repeated key overwrites the
                                // earlier value.
                                if (String.Compare(line, 0, "updateurl=", 0, "updateurl=".Length) == 0)
                                {
                                    DownloadUrl = line.Substring("updateurl=".Length);
                                }
                                else if (String.Compare(line, 0, "machineversion=", 0, "machineversion=".Length) == 0)
                                {
                                    // A non-numeric value makes Convert.ToInt32 throw, failing the
                                    // whole check.
                                    version = Convert.ToInt32(line.Substring("machineversion=".Length));
                                }
                                else if (String.Compare(line, 0, "displayversion=", 0, "displayversion=".Length) == 0)
                                {
                                    displayversion = line.Substring("displayversion=".Length);
                                }
                                else if (String.Compare(line, 0, "branch=", 0, "branch=".Length) == 0)
                                {
                                    branch = line.Substring("branch=".Length);
                                }
                                else if (String.Compare(line, 0, "priority=", 0, "priority=".Length) == 0)
                                {
                                    Priority = line.Substring("priority=".Length).Parse<UpdatePriority>();
                                }
                                else if (String.Compare(line, 0, "type=", 0, "type=".Length) == 0)
                                {
                                    Type = line.Substring("type=".Length).Parse<UpdateType>();
                                }
                                else if (String.Compare(line, 0, "changelog=", 0, "changelog=".Length) == 0)
                                {
                                    // changelog= must come last: every remaining line is read and
                                    // parsing stops.
                                    StringBuilder changelog = new StringBuilder(line.Substring("changelog=".Length) + "\n");

                                    while ((line = stream.ReadLine()) != null)
                                    {
                                        Log.WriteDebug("[base/updater] Update response: " + line);
                                        changelog.AppendLine(line);
                                    }
                                    break;
                                }
                            }

                            // machineversion and displayversion are required; branch may stay
                            // null. Example: "machineversion=120" plus "displayversion=1.2" gives
                            // Version(120, "1.2", null).
                            if (version == -1 || displayversion == null)
                                throw new Exception("couldn't get update info");

                            Version = new Version(version, displayversion, branch);
                        }

                        return true;
                    }
                    else if (result.StatusCode == 204)
                    {
                        // HTTP 204 is the server's answer for no update.
                        return false; // no update available
                    }
                    else
                    {
                        throw new Exception("couldn't get update info");
                    }
                }
                finally
                {
                    // The result is disposed on every path, including the throws above.
                    if (result != null)
                        result.Dispose();
                }

            }

			/// <summary>
			/// Parses the same reply format as Load, using HttpWebRequest.
			/// </summary>
			private bool LoadOld(string updateurl)
			{
				HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(updateurl);
				wr.UserAgent = UserAgentStrings.ZalsabexInternal;
				wr.Method = "GET";
				// -1 disables the request timeout, unlike the one-hour limit in Load.
				wr.Timeout = -1;

				try
				{
					// GetResponse throws for error statuses such as 404, so those skip the status
					// checks and land in the catch below.
					using (var response = (HttpWebResponse)wr.GetResponse())
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							using (var stream = new StreamReader(response.GetResponseStream()))
							{
								int version = -1;
								string displayversion = null;
								string branch = null;
								string line;

								while ((line = stream.ReadLine()) != null)
								{
									line = line.Trim();

									Log.WriteDebug("[base/updater] Update response: " + line);

									if (String.Compare(line, 0, "updateurl=", 0, "updateurl=".Length) == 0)
									{
										DownloadUrl = line.Substring("updateurl=".Length);
									}
									else if (String.Compare(line, 0, "machineversion=", 0, "machineversion=".Length) == 0)
									{
										version = Convert.ToInt32(line.Substring("machineversion=".Length));
									}
									else if (String.Compare(line, 0, "displayversion=", 0, "displayversion=".Length) == 0)
									{
										displayversion = line.Substring("displayversion=".Length);
									}
									else if (String.Compare(line, 0, "branch=", 0, "branch=".Length) == 0)
									{
										branch = line.Substring("branch=".Length);
									}
									else if (String.Compare(line, 0, "priority=", 0, "priority=".Length) == 0)
									{
										Priority = line.Substring("priority=".Length).Parse<UpdatePriority>();
									}
									else if (String.Compare(line, 0, "type=", 0, "type=".Length) == 0)
									{
										Type = line.Substring("type=".Length).Parse<UpdateType>();
									}
									else if (String.Compare(line, 0, "changelog=", 0, "changelog=".Length) == 0)
									{
										StringBuilder changelog = new StringBuilder(line.Substring("changelog=".Length) + "\n");

										while ((line = stream.ReadLine()) != null)
										{
											Log.WriteDebug("[base/updater] Update response: " + line);
											changelog.AppendLine(line);
										}
										break;
									}
								}

								if (version == -1 || displayversion == null)
									throw new Exception("couldn't get update info");

								Version = new Version(version, displayversion, branch);
							}

							return true;
						}
						else if (response.StatusCode == HttpStatusCode.NoContent)
						{
							return false; // no update available
						}
						else
						{
							throw new Exception("couldn't get update info");
						}
					}
				}
				catch (Exception e) // e.g. 404
				{
					// Every failure here, including parse errors, is reported to HttpFailure and
					// then rethrown.
					HttpFailure.Notify(updateurl, e);
					throw;
				}
			}

			/// <summary>
			/// Starts an asynchronous download. Completion and progress are posted to the calling
			/// thread, but a failure while setting up calls onfailed directly on the calling
			/// thread.
			/// </summary>
			public void Download(DownloadCompletedDelegate oncompleted, DownloadFailedDelegate onfailed, DownloadProgressChangedDelegate onprogress)
			{
				CallingThread cx = CallingThread.Current;
				// ZALSABEX_INSTALL_TMPDIR, when set and non-empty, overrides the system temp
				// folder.
				string dir = Environment.GetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR");

				if (String.IsNullOrEmpty( dir ))
				{
					dir = System.IO.Path.GetTempPath ();
				}

				// For example, a URL ending in pkg.dmg is saved as "<guid>__pkg.dmg", so repeated
				// downloads of the same file never collide.
				string tmppath = Path.Combine (dir, Guid.NewGuid().ToString() + "__" + Path.GetFileName(DownloadUrl));
				int lastprogress = 0;

				try
				{
					WebClient downloader = new WebClient();

					downloader.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
					{
						// The client is disposed once the download finishes either way. PathOnDisk
						// is set only on success, so a failed download leaves IsDownloaded false.
						downloader.Dispose();
						if (e.Error != null)
						{
							if (onfailed != null)
								cx.Post(() => onfailed(this, e.Error), null, null);
						}
						else
						{
							// Set before posting, so the completion handler already sees
							// IsDownloaded as true.
							PathOnDisk = tmppath;

							if (oncompleted != null)
								cx.Post(() => oncompleted(this), null, null);
						}
					};

					downloader.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
					{
						// Posts only rising percentages; for example, reports of 3, 3, 2, 5 post 3
						// and 5.
						if (onprogress != null && e.ProgressPercentage > lastprogress)
						{
							lastprogress = e.ProgressPercentage;
							cx.Post(() => onprogress(this, e.ProgressPercentage), null, null);
						}
					};

					downloader.DownloadFileAsync(new Uri(DownloadUrl), tmppath);
				}
				catch (Exception e)
				{
					if (onfailed != null)
						onfailed(this, e);
				}
			}
		}

		/// <summary>
		/// Nested holder whose static constructor creates the single Updater when Instance is first
		/// read.
		/// </summary>
		private class Singleton
		{
			internal static readonly Updater instance;

			static Singleton()
			{
				instance = new Updater();
			}
		}
	}
}
