using System;
using System.Collections.Generic;

namespace IxviVex
{
	internal partial class QuavoRaMain
	{
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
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
