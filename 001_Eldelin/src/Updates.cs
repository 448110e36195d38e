/*
 * Drives app updates as one shared state machine over Updater, moving through UpToDate, Checking,
 * Available, Downloading and Installing to Pending, where it waits for a relaunch. Updater events,
 * wired once by StartWatching, feed _Update. _Update stores the status, raises Changed and, except
 * in UpToDate, Error and Available, calls Go to take the next step. IsSupported, the ids, branding
 * and the relaunch callback must be set before StartWatching, which does nothing when IsSupported
 * is false. Public commands only set the auto-download and auto-relaunch flags and call Go, and
 * those flags clear when a run ends in UpToDate or Error.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;

namespace Eldelin
{
	public class Updates
	{
		System.Action _relaunch;

		bool _autorelaunch = false;
		bool _autodownload = false;
		int? _updateprogress;
		Update _availableupdate;
		/// <summary>
		/// Version of an installed update that is waiting for a relaunch. Once set, scans report it
		/// as the current version so the same update is not offered again, and a clean scan returns
		/// to Pending instead of UpToDate.
		/// </summary>
		Version _pendingupdateversion;
		UpdateMode _mode = UpdateMode.AutoCompatible;
		UpdateStatus _updatestatus = UpdateStatus.UpToDate;
		private Updates ()
		{
		}

		static object __singletonlock = new object ();

		public static Updates Instance {
			get {
				// Double-checked locking: __instance is volatile, so a thread that reads it
				// outside the lock sees a fully built instance.
				if (__instance == null) {
					lock(__singletonlock) {
						if (__instance == null) 
							__instance = new Updates ();
					}
				}
				return __instance;
			}
		}

		bool _iswatching;

		string _branding = "";
		string _userid;
		string _coredeviceid;
		string _deviceid;

		bool _issupported = false;
		public bool IsSupported {
			get { return _issupported; }
			set { 
				if (_issupported != value) {
					_issupported = value;
					OnChanged ();
				}
			}
		}

		public event Action<Updates> Changed;
		public UpdateStatus Status { get { return _updatestatus; } }
		public int? Progress { get { return _updateprogress; } }
		public Version AvailableVersion { get { return _availableupdate == null ? null : _availableupdate.Version; } }
		public UpdateMode Mode {
			get { return _mode; }
			set { 
				if (_mode != value) {
					_mode = value;
					OnChanged ();
				}
			}
		}

		public string UserId {
			set {
				_userid = value;
			}
		}
		public string CoreDeviceId {
			set {
				_coredeviceid = value;
			}
		}
		public string DeviceId {
			set {
				_deviceid = value;
			}
		}

		static volatile Updates __instance;

		public void SetRelaunch(Action cb) {
			_relaunch = cb;
		}

		public void SetBranding(string branding) {
			_branding = branding;
		}

		/// <summary>
		/// Forces a new scan even from Available or Pending. It has no effect while checking,
		/// downloading or installing.
		/// </summary>
		public void CheckForUpdates() {
			Go (true);
		}
		public void DownloadAndInstall() {
			// The flag is set before Go. From UpToDate the check that Go starts then leads to a
			// download once an update is found, and from Available the download starts at once.
			_autodownload = true;
			Go ();
		}
		public void DownloadAndInstallAndRelaunch() {
			_autodownload = true;
			_autorelaunch = true;
			Go ();
		}
		public void Relaunch() {
			DownloadAndInstallAndRelaunch ();
		}

		void Go(bool forcecheck=false) {
			// && binds tighter than ||, so a scan starts when forced in Available or Pending, and
			// always from UpToDate or Error.
			if (forcecheck && (_updatestatus == UpdateStatus.Available || _updatestatus == UpdateStatus.Pending) || _updatestatus == UpdateStatus.UpToDate || _updatestatus == UpdateStatus.Error) {
				_Update (UpdateStatus.Checking, null);
				Updater.Instance.ScanOnce (Debug.SerialNumber, _userid ?? Debug.UserId, _coredeviceid, _deviceid, _branding, Debug.Version.Branch, _pendingupdateversion ?? Debug.Version);
			} else if (_updatestatus != UpdateStatus.Checking && _updatestatus != UpdateStatus.Downloading && _updatestatus != UpdateStatus.Installing) {
				if (_updatestatus == UpdateStatus.Available) {
					if (_autodownload && _availableupdate != null) {
						_Update (UpdateStatus.Downloading, 0);
						Updater.Instance.DownloadUpdate (_availableupdate);
					}
				} else if (_updatestatus == UpdateStatus.Pending) {
					if (_autorelaunch) {
						// A Pending update with a relaunch requested needs the callback from
						// SetRelaunch; without it this throws to whoever called Go.
						if (_relaunch != null)
							_relaunch ();
						else
							throw new Exception ("No one initialized Updates class to have a relaunch function");
					}
				}
				return;
			}
		}


		public void StartWatching() {
			if (_iswatching || !_issupported) return;
			_iswatching = true;
			if (!Base.Utils.IsDevEnvironment) 
			{

				Updater.Instance.UpdateAvailable += delegate(Update update) {
					// A result that arrives when no check is running is ignored.
					if (_updatestatus != UpdateStatus.Checking) return;
					Debug.WriteDebug("[appupdater] Update is available: {0}, {1}", update.Version, update.Priority);
					_availableupdate = update;
					_Update(UpdateStatus.Available, null);
					// Mandatory updates are downloaded and relaunched at once. Otherwise the
					// download starts for Recommended updates, in AutoAlways mode, for Optional
					// updates in AutoCompatible mode, or when a command asked for it. In AskAlways
					// mode an Optional update stays Available until DownloadAndInstall is called.
					if (update.Priority == UpdatePriority.Mandatory) 
						DownloadAndInstallAndRelaunch();
					else if (update.Priority == UpdatePriority.Recommended || _mode == UpdateMode.AutoAlways || _mode == UpdateMode.AutoCompatible && update.Priority == UpdatePriority.Optional || _autodownload) 
						DownloadAndInstall();
				};

				Updater.Instance.UpdateNotNeeded += delegate {
					Debug.WriteDebug("[appupdater] Update not needed");
					_Update(_pendingupdateversion == null ? UpdateStatus.UpToDate : UpdateStatus.Pending, null);
				};
				Updater.Instance.ScanFailed += delegate(Exception error) {
					Debug.WriteDebug("[appupdater] Update failed");
					// For HTTP errors the response body is read into the log, and any failure
					// while reading it falls back to logging the exception alone.
					if (error is WebException) {
						if ((error as WebException).Status == WebExceptionStatus.Timeout) 
							Debug.WriteWarning("[appupdater] Timed out while scanning for update");
						else {
							try {
								if ((error as WebException).Response is HttpWebResponse) {
									using (var reader = new System.IO.StreamReader((error as WebException).Response.GetResponseStream())) {
										var text = reader.ReadToEnd();
										Debug.WriteWarning ("[appupdater] Couldn't connect to update server.  Status Code: {0}, response text: {1}, error string: {2}",
											((HttpWebResponse)((error as WebException).Response)).StatusCode, text, error);
									}
								} else {
									Debug.WriteWarning ("[appupdater] Couldn't connect to update server: " + error);
								}
							} catch {
								Debug.WriteWarning ("[appupdater] Couldn't connect to update server: " + error);
							}
						}
					} else
						Debug.WriteError ("[appupdater] While scanning for update: " + error);
					_Update(UpdateStatus.Error, null);
				};
				Updater.Instance.DownloadCompleted += delegate(Update update) {
					Debug.WriteDebug ("[appupdater] Update downloaded: " + update.Version + " " + update.PathOnDisk);
					// The install is started before the status becomes Installing. The Go call
					// that follows does nothing, because Installing is a busy state.
					Updater.Instance.InstallUpdate(update);
					_Update(UpdateStatus.Installing, null);
				};
				Updater.Instance.DownloadProgressChanged += delegate(Update update, int progressPercentage) {
					Debug.WriteDebug("[appupdater] Update download progress: " + progressPercentage.ToString());
					// The status stays Downloading, but a new percentage still counts as a change,
					// so listeners see each progress step.
					_Update(UpdateStatus.Downloading, progressPercentage);
				};
				Updater.Instance.DownloadFailed += delegate(Update update, Exception error) {
					// The relaunch flag is cleared here and the download flag through
					// _Update(Error), so a later command starts from a fresh request.
					_autorelaunch = false;
					Debug.WriteError ("[appupdater] While downloading update: " + error);
					Updater.Instance.ResetUpdate(); // clear any prior.  dangling state for them...
					_Update(UpdateStatus.Error, null);
				};
				Updater.Instance.InstallCompleted += delegate(Update update) {
					Debug.WriteDebug ("[appupdater] Update installed: " + update.Version);
					_pendingupdateversion = update.Version;
					// Changed is raised here and again by _Update. The move to Pending then runs
					// Go, which relaunches if a relaunch was requested.
					if (Changed != null) Changed(this);
					_Update(UpdateStatus.Pending, null);
				};
				Updater.Instance.InstallFailed += delegate(Update update, Exception error) {
					Debug.WriteError ("[appupdater] While installing update: " + error);
					_Update(UpdateStatus.Error, null);
				};

				// The first check waits for the one-shot timer with delay 30000. Go starts a scan
				// if idle, and then the background scan is scheduled with a period of one day.
				CallingThread.Current.AddOneShotTimer(30000, delegate {
					try {
						Debug.WriteTrace("[appupdater] initial check for updates");
						Go();
						Updater.Instance.ScanInBackground (delegate(out string serial, out string userid, out string coredeviceid, out string deviceid, out string product, out string branding, out string desired_branch, out Version version) {
							serial = Debug.SerialNumber;
							userid = _userid ?? Debug.UserId;
							coredeviceid = _coredeviceid;
							deviceid = _deviceid;
							product = Debug.Product;
							branding = _branding;
							desired_branch = Debug.Version.Branch;
							version = _pendingupdateversion ?? Debug.Version;
							// A background round runs only from UpToDate, Pending or Error, and it
							// sets Checking itself. Returning false skips that round.
							if (_updatestatus == UpdateStatus.UpToDate || _updatestatus == UpdateStatus.Pending || _updatestatus == UpdateStatus.Error) {
								_Update (UpdateStatus.Checking, null);
								return true;
							} else return false;
						}, new TimeSpan(TimeSpan.TicksPerDay));
					} catch(Exception e) {
						Debug.WriteCritical("[appupdater] While preparing initial update check: " + e);
					}
				});
			}
		}

		void _Update(UpdateStatus status, int? progress) {
			if ((_updatestatus != status) || (_updateprogress != progress)) {
				_updatestatus = status;
				_updateprogress = progress;
				if (_updatestatus == UpdateStatus.UpToDate || _updatestatus == UpdateStatus.Error) {
					_autorelaunch = false; // when a command finishes, clear this out
					_autodownload = false; // when a command finishes, clear this out
					OnChanged();
				} else if (_updatestatus == UpdateStatus.Available) {
					OnChanged();
				} else {
					OnChanged();
					// In these states Go acts only on Pending, where it may relaunch; in the busy
					// states it returns without doing anything.
					Go ();
				}
			}
		}

		void OnChanged() {
			if (Changed != null) Changed(this);
		}

		public enum UpdateStatus {
			UpToDate,
			Checking,
			Downloading,
			Installing,
			Available,
			Pending,
			Error
		};
		public enum UpdateMode {
			AutoCompatible,
			AutoAlways,
			AskAlways
		};
	}
}
