using Act.Framework;
using IxviVex.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace IxviVex
{
	internal class QuavoRaMain
	{
		public static bool Run(QuavoRaAct act, string settingsFilename, QuavoRaSettings settings)
		{
			// OAuth takes precedence, so Microsoft Graph is used even when useGmail is also set.
			// The caller blocks on .Result until every user has been processed.
			if (settings.useOAuth)
				return RunMSGraph(act, settingsFilename).Result;
			else if (!settings.useGmail)        //== If not using Gmail
				return RunEWS(act, settingsFilename).Result;
			else
				return RunGmail(act, settingsFilename).Result;
		}

		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Any policy error at all rejects the connection. It is only logged here, with the
			// subject of the rejected certificate.
			if (sslPolicyErrors != SslPolicyErrors.None)
				Logging.WriteLine(string.Format("QuavoRa::ValidateServerCertificate -> SSL Certificate Warning for {1}: {0}", sslPolicyErrors, certificate.Subject));

			return sslPolicyErrors == SslPolicyErrors.None;
		}

		public static async Task<bool> RunEWS(QuavoRaAct act, string settingsFilename)
		{
			bool hasErrors = false;

			// This handler is process-wide and is added again on every call, so it applies to all
			// HTTPS traffic from then on, not just EWS.
			ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;

			Logging.WriteLine("########## QuavoRa EWS BEGIN (" + act.s.ewsUrl + ") ##########");
			Logging.WriteLine();
			QuavoRa_EWS syncer = new QuavoRa_EWS(act);

			foreach (UserCredentials credentials in act.s.userCredentials)
			{
				Logging.WriteLine("========== Processing User Account: " + credentials.emailUser);
				try
				{
					string registrationError;
					bool isTrial;
					if (isValidRegistration(credentials, out registrationError, out isTrial))
					{
						bool reprocessMessages = false;
						// The start date is computed once per user before syncing. Whether
						// already-seen messages are reprocessed depends on whether the date was
						// back-dated or rewound.
						DateTimeOffset? lastRunDate = GetProcessingDate(credentials.lastRun, isTrial, act.s.backDateFirstRunDays, act.s.backDateMinutes, out bool? dateReprocess);
						if(dateReprocess.HasValue)
							reprocessMessages = dateReprocess.Value;

						// The computed start date is written into the credentials before the sync
						// runs, because the syncer reads its start point from lastRun.
						credentials.lastRun = lastRunDate;
						// Capture the time before syncing, so mail that arrives while the sync is
						// running falls after the next run's start date and is not skipped.
						DateTimeOffset runTime = DateTimeOffset.Now;
						credentials.lastStartDate = DateTime.Now;

						if (syncer.SyncEmailAsync(credentials, reprocessMessages))       //== Sync last day's (or from last run) mail of the folder specified for this credential
						{
							credentials.lastRun = runTime; //== Only set the last run date if successful.
							// Settings are saved after each successful user. If a later user fails
							// or throws, the earlier users' progress is kept.
							act.s.Save(settingsFilename);
						}
						else
						{
							hasErrors = true;
						}
					}
					else
					{
						Logging.WriteLine(credentials.emailAddress + " - " + registrationError, isError: true);
						hasErrors = true;
					}
				}
				catch (Exception ex)
				{
					// An exception for one user is logged and the loop moves on to the next user.
					Logging.WriteLine(credentials.emailAddress + " failed: " + Logging.InnerExceptionMessage(ex, true), isError: true);
					hasErrors = true;
				}
			}

			syncer.CloseAct();

			return !hasErrors;
		}

		public static async Task<bool> RunMSGraph(QuavoRaAct act, string settingsFilename)
		{
			bool hasErrors = false;

			Logging.WriteLine("########## QuavoRa MicrosoftGraph BEGIN ##########");
			Logging.WriteLine();
			QuavoRa_MSGRAPH syncer = new QuavoRa_MSGRAPH(act);

			foreach (UserCredentials credentials in act.s.userCredentials)
			{
				Logging.WriteLine("========== Processing User Account: " + credentials.emailUser);
				try
				{
					string registrationError;
					bool isTrial;
					if (isValidRegistration(credentials, out registrationError, out isTrial))
					{
						bool reprocessMessages = false;
						DateTimeOffset? lastRunDate = GetProcessingDate(credentials.lastRun, isTrial, act.s.backDateFirstRunDays, act.s.backDateMinutes, out bool? dateReprocess);
						if (dateReprocess.HasValue)
							reprocessMessages = dateReprocess.Value;

						credentials.lastRun = lastRunDate;
						DateTimeOffset runTime = DateTimeOffset.Now;

						// On failure, lastRun keeps the computed start date in memory but is not
						// saved here, so the stored value stays at the last successful run.
						if (await syncer.SyncEmailAsync(credentials, reprocessMessages))                    //== Sync last day's (or from last run) mail of the folder specified for this credential
						{
							credentials.lastRun = runTime; //== Only set the last run date if successful.

							act.s.Save(settingsFilename);
							Logging.WriteLine("Mailbox synchronization completed.");
						}
						else
						{
							hasErrors = true;
							Logging.WriteLine("Mailbox synchronization did not complete.");
						}

						Logging.WriteLine();
					}
					else
					{
						Logging.WriteLine(credentials.emailAddress + " - " + registrationError, isError: true);
						hasErrors = true;
					}
				}
				catch (Exception ex)
				{
					hasErrors = true;
					Logging.WriteLine("Mailbox synchronization failed.");
					Logging.WriteLine(credentials.emailAddress + " failed: " + Logging.InnerExceptionMessage(ex, true), isError: true);
				}
			}

			syncer = null;
			return !hasErrors;
		}

		public static async Task<bool> RunGmail(QuavoRaAct act, string settingsFilename)
		{
			bool hasErrors = false;

			Logging.WriteLine();
			QuavoRa_Gmail syncer = new QuavoRa_Gmail(act);

			foreach (UserCredentials credentials in act.s.userCredentials)
			{
				Logging.WriteLine("========== Processing User Account: " + credentials.emailUser);
				try
				{
					string registrationError;
					bool isTrial;
					if (isValidRegistration(credentials, out registrationError, out isTrial))
					{
						bool reprocessMessages = false;
						DateTimeOffset? lastRunDate = GetProcessingDate(credentials.lastRun, isTrial, act.s.backDateFirstRunDays, act.s.backDateMinutes, out bool? dateReprocess);
						if (dateReprocess.HasValue)
							reprocessMessages = dateReprocess.Value;

						credentials.lastRun = lastRunDate;
						DateTimeOffset runTime = DateTimeOffset.Now;

						if (await syncer.SyncEmailAsync(credentials, reprocessMessages))                    //== Sync last day's (or from last run) mail of the folder specified for this credential
						{
							credentials.lastRun = runTime; //== Only set the last run date if successful.

							act.s.Save(settingsFilename);
						}
						else
						{
							hasErrors = true;
						}
					}
					else
					{
						Logging.WriteLine(credentials.emailAddress + " - " + registrationError, isError: true);
						hasErrors = true;
					}
				}
				catch (Exception ex)
				{
					hasErrors = true;
					Logging.WriteLine("Gmail synchronization failed.");
					Logging.WriteLine(credentials.emailAddress + " failed: " + Logging.InnerExceptionMessage(ex, true), isError: true);
				}
			}

			syncer = null;
			return !hasErrors;
		}

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static DateTimeOffset? GetProcessingDate(DateTimeOffset? lastRunDate, bool isTrial, int? backDateFirstRunBy, int? rewindMinutes, out bool? reprocessMessages)
		{
			DateTimeOffset? processingDate = null;
			reprocessMessages = null;

			try
			{
				// Example: a trial user whose last run was two days ago gets a start date of now
				// minus 24 hours.
				if (isTrial)
				{
					//== Must be a trial and the last run was over 24 hours ago.
					if (!lastRunDate.HasValue || lastRunDate.Value < DateTime.Now.AddHours(-24))
					{
						Logging.WriteLine("TRAIL USER: Restricted to 24 hours of data back only.", null, true, false, false);   //== Trial users are restricted to the last 24 hours.
						processingDate = DateTime.Now.AddHours(-24);
					}
				}

				//== backDateFirstRunBy: Applies to all current and trial users.
				//== When a new process log file has been generated, the run is backed by that many days from the last run (or from now if there is no last run).
				if (Logging.isNewFile == true && backDateFirstRunBy.HasValue && backDateFirstRunBy.Value != 0)
				{
					if (lastRunDate.HasValue)
					{
						Logging.Write("A new process log file has been generated. Processing will start where the last run ended (" + backDateFirstRunBy + " days earlier).");
						reprocessMessages = true;
						processingDate = lastRunDate.Value.AddDays((-1 * backDateFirstRunBy.Value));
					}
					else
					{
						Logging.Write("A new process log file has been generated and there is no previous run data. Start date will be " + backDateFirstRunBy + " days earlier.");
						reprocessMessages = true;
						processingDate = DateTime.Now.AddDays((-1 * backDateFirstRunBy.Value));
					}
				}
				else if (rewindMinutes.HasValue && rewindMinutes.Value != 0 && lastRunDate.HasValue)
				{
					Logging.Write("Processing will be rewound by " + rewindMinutes + " minutes.");
					reprocessMessages = true;
					// Example: lastRun 12:00 with rewindMinutes 30 gives 11:30. Without a last run
					// there is nothing to rewind.
					processingDate = lastRunDate.Value.AddMinutes((-1 * rewindMinutes.Value));
				}
				else if (!processingDate.HasValue)
				{
					Logging.Write("Processing will start from where the last run completed.");
					processingDate = lastRunDate;
				}

				return processingDate;
			}
			finally
			{
				// The finally block logs the chosen start date even when an exception leaves this
				// method.
				if(processingDate.HasValue)
					Logging.WriteLine("Processing start date: " + processingDate.Value);
				else
					Logging.WriteLine("Processing start date: NO START DATE");
			}
		}

		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool isValidRegistration(UserCredentials user, out string error, out bool isTrial)
		{
			if (!String.IsNullOrWhiteSpace(user.registrationToken))
			{
				// A token that cannot be decrypted falls through to the trial result at the
				// bottom.
				Token token = Token.DecryptToken(user.registrationToken);
				if (token != null)
				{
					// The address comparison ignores case and uses the current culture.
					if (!token.emailAddress.Equals(user.emailAddress, StringComparison.CurrentCultureIgnoreCase))
					{
						error = "Registration Email Address " + user.emailAddress + " does not match: " + token.emailAddress;
						isTrial = false;
						return false;
					}

					// A trial token has no serial number but does have an expiry date. A token
					// without an expiry date is not accepted and also falls through to the trial
					// result.
					isTrial = String.IsNullOrWhiteSpace(token.serialNumber) && token.expiryDate.HasValue;

					if (token.expiryDate.HasValue)
					{
						//== Valid until the end of the expiry date (expiry date includes the hours/minutes/seconds which is not whole day validity).
						if (token.expiryDate.Value.Date >= DateTime.Today)
						{
							error = "";
							Logging.WriteLine("Valid" + ((isTrial == true) ? " TRIAL" : "") + " users registration for: " + token.expiryDate.Value);
							return true;
						}
						else
						{
							error = "Users registration has expired: " + token.expiryDate.Value;
							return false;
						}
					}
				}
			}

			//== Trial - restricted to the last 24 Hours of data
			isTrial = true;
			error = "TRIAL: This is a trial user";
			return false;
		}

		public static List<string> GetSubjectLineIdentifiers(string startString, string endString, string emailSubject)
		{
			List<string> _identifiers = new List<string>();

			try
			{
				if (!String.IsNullOrWhiteSpace(emailSubject))
				{
					// With only a start string, the first occurrence is used. Example: start
					// "Ref:" and subject "Ref:123 x" gives "123 x".
					if (!String.IsNullOrEmpty(startString) && String.IsNullOrEmpty(endString))
					{
						int startLocation = emailSubject.IndexOf(startString);
						if (startLocation > -1)
						{
							// A start string at the very end of the subject yields nothing.
							if ((startLocation + startString.Length) < emailSubject.Length) //== There's more data than just the startLocation.
							{
								_identifiers.Add(emailSubject.Substring((startLocation + startString.Length)));     //== Add remainder of the subject into the identifier.
							}
						}
					}
					else if (String.IsNullOrEmpty(startString) && !String.IsNullOrEmpty(endString))
					{
						// With only an end string, everything before its first occurrence is used.
						// Example: end "#" and subject "AB#1" gives "AB", and a leading "#" gives
						// "".
						int endLocation = emailSubject.IndexOf(endString);
						if (endLocation > -1)
						{
							_identifiers.Add(emailSubject.Substring(0, endLocation));     //== Add from the very beginning of the subject into the identifier.
						}
					}
					else if (!String.IsNullOrEmpty(startString) && !String.IsNullOrEmpty(endString))
					{
						//== This logic will loop through the entire subject and retrieve all the identifiers it finds, removing all duplicates.
						string restOfEmailSubject = emailSubject;
						// Example: start "[", end "]" and subject "[A1] x [B2] [A1]" gives A1 and
						// B2. The duplicate is dropped and order of first appearance is kept.
						while (restOfEmailSubject != null && restOfEmailSubject.Length > 0)
						{
							int startLocation = restOfEmailSubject.IndexOf(startString);

							if (startLocation > -1)
							{
								startLocation = startLocation + startString.Length;

								// The search for the end string starts after the start string, so
								// an end string that appears earlier in the subject is ignored.
								int endLocation = restOfEmailSubject.IndexOf(endString, startLocation);

								if (endLocation > -1)
								{
									if (startLocation < endLocation)
									{
										int length = endLocation - startLocation;
										if (length > 0)
										{
											string idText = restOfEmailSubject.Substring(startLocation, length);
											if (!_identifiers.Contains(idText))
												_identifiers.Add(idText);
										}

										if (endLocation < (restOfEmailSubject.Length - 1))      //== End location is not the end of the subject.
											restOfEmailSubject = restOfEmailSubject.Substring(endLocation + 1);
										else
											restOfEmailSubject = null; //== Nothing more to look at.
									}
									else //== Empty identifier.
									{
										// Adjacent start and end strings, as in "[]", add nothing
										// and scanning continues after them.
										restOfEmailSubject = restOfEmailSubject.Substring(endLocation + 1);
									}
								}
								else
								{
									// An unclosed start string takes the rest of the subject as
									// its identifier and ends the scan.
									if (startLocation != restOfEmailSubject.Length) //== The start string is not at the end of the subject.
									{
										string idText = restOfEmailSubject.Substring(startLocation);

										if (!_identifiers.Contains(idText))
											_identifiers.Add(idText);
									}

									restOfEmailSubject = null; //== Nothing more to look at.
								}
							}
							else
								restOfEmailSubject = null; //== Nothing more to look at.
						}
					}
				}
			}
			catch { }

			return _identifiers;
		}
	}
}
