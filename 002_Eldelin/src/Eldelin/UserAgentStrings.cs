/*
 * Supplies user-agent strings: fixed browser and player constants, plus two cached strings
 * identifying this app. ZalsabexInternal carries serial, user, version, app name and OS as
 * comma-separated fields and is rebuilt when Debug.UserId changes. ZalsabexExternal is built once.
 */
using System;

namespace Eldelin
{
	public static class UserAgentStrings
	{
		public const string Firefox2   = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.1.9) Gecko/20071025 Firefox/2.0.0.9";
		public const string Firefox3   = "User-Agent: Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9) Gecko/2008052906 Firefox/3.0";
		public const string IE6        = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
		public const string IE7        = "User-Agent: Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; InfoPath.2; .NET CLR 3.5.21022)";
		public const string WMP11      = "Windows-Media-Player/11.0.6000.6344";

		private static string _internal;
		private static string _external;
		private static string _lastuserid;

		public static string ZalsabexInternal
		{
			get
			{
				// Rebuilt whenever the user id differs from the one it was built with, since the
				// id is part of the string.
				if (_internal == null || _lastuserid != Debug.UserId)
				{
					_lastuserid = Debug.UserId;

					var s = new System.Text.StringBuilder();
					s.AppendFormat("serial={0}", Debug.SerialNumber);
					if (Debug.UserId != null)
						s.AppendFormat(",userid={0}", Debug.UserId);
					// Outside a dev environment this adds the version as "<machine
					// value>-<branch>"; in a dev environment it adds "version=dev".
					if (!Base.Utils.IsDevEnvironment)
						s.AppendFormat(",version={0}-{1}", Debug.Version.MachineValue, Debug.Version.Branch);
					else
						s.AppendFormat(",version=dev");

					if (Base.Utils.AppNameWithModifier != null)
						s.AppendFormat(",appname={0}", Base.Utils.AppNameWithModifier);

					// Commas separate the fields, so any comma in the OS version becomes '_'.
					s.AppendFormat(",os={0}", Base.Utils.OSVersion.Replace(",", "_"));

					_internal = s.ToString();
				}

				return _internal;
			}
		}

		public static string ZalsabexExternal
		{
			get
			{
				if (_external == null)
				{
                    var s = new System.Text.StringBuilder();
                    s.Append("Zalsabex/");
                    // A positive machine value wins; otherwise it is "dev" in a dev environment
                    // and "cloud" elsewhere. For example, machine value 0 in dev gives
                    // "Zalsabex/dev (<app>; <platform>)".
                    if (Debug.Version.MachineValue > 0)
                        s.Append(Debug.Version.MachineValue);
                    else if (Base.Utils.IsDevEnvironment)
                        s.Append("dev");
                    else
                        s.Append("cloud");

					s.AppendFormat(" (" + Base.Utils.AppNameWithModifier + "; " + Base.Utils.Platform + ")");

					_external = s.ToString();
				}

				return _external;
			}
		}
	}
}
