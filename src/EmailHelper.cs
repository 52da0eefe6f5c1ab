using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace TalkMail
{
	internal class EmailHelper
	{
		private static string patternStrict = @"^(([^<>()[\]\\.,;:\s@\""]+(\.[^<>()[\]\\.,;:\s@\""]+)*)|(\"".+\""))@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\])|(([a-zA-Z\-0-9]+\.)+[a-zA-Z]{2,}))$";

		public static bool IsValidEmail(string emailAddresses)
		{
			string[] emailList = EmailHelper.GetEmailAddressArray(emailAddresses);

			if (emailAddresses.ToLower().Contains("send to all"))
			{
				return true;
			}

			if (emailAddresses.ToLower().Contains("<none>"))
			{
				return true;
			}

			// if it's a distribution email, ignore it
			if (Regex.Match(emailAddresses, @"^\[[^\]]+\]$").Success)
			{
				return true;
			}

			foreach (string email in emailList)
			{
				// Check to see if each email is an actual (not distribution) email
				if (email[0] != '[')
				{
					// pattern for accepted email address
					Regex regex = new Regex(patternStrict);
					// compare input
					if (!regex.IsMatch(email.Trim()))
					{
						return false;
					}
				}
			}
			return true;
		}

		public static string[] GetEmailAddressArray(string emailAddresses)
		{
			string delimiters = Settings2.EmailDelimiters;
			return emailAddresses.Split(delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// This method determines if there are any mailing lists present in the email string
		/// If there are no lists, it returns an array of emails
		/// If there are lists, then it returns an array of created emails from those lists as well
		/// </summary>
		/// <param name="emailAddresses"></param>
		/// <returns></returns>
		public static string[] GetEmailAddressArrayWithMailingLists(string emailAddresses)
		{
			// Look for lists, if none, return "as is"
			// Look for lists, if any, translate those into the equivalent email address (space delimited)
			// Now bind the original emails with the list emails, 
			// create a single array

			string delimiters = Settings2.EmailDelimiters;
			var emailList = new List<string>(emailAddresses.Split(delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

			IList<string> returnList = new List<string>();

			string email = String.Empty;

			foreach (string emailTemp in emailList)
			{
				email = emailTemp.Trim();

				if (email.ToLower() == "send to all")
				{
					AddAllEmails(returnList);
				}

				// Unanchored, so any entry containing brackets counts as a list name. "send to
				// all" falls to the else branch, where it fails validation and is not itself
				// added.
				if (Regex.IsMatch(email, @"\[.+\]"))
				{
					string mlName = email.TrimStart('[');
					mlName = mlName.TrimEnd(']').Trim();

					string mlFilePath = Path.Combine(Settings2.MailingListFolder, mlName + ".txt");

					if (File.Exists(mlFilePath))
					{
						AddMailingListEmailsFromFile(returnList, mlFilePath);
					}
				}
				else
				{
					if (IsValidSingleEmail(email) && !returnList.Contains(email))
					{
						// is an email, add it to the list
						returnList.Add(email);
					}
				}
			}

			((List<string>)returnList).Sort();

			return returnList.ToArray();
		}

		private static void AddAllEmails(IList<string> returnList)
		{
			// Failures stop the expansion silently, keeping whatever was already added.
			try
			{
				// add all from the address book
				string addrFile = Settings2.AddressBookFilePath;
				if (File.Exists(addrFile))
				{
					FileStream addrFileFS = null;

					// Polls every 250 ms until the file opens for reading. That stream only probes
					// availability and is closed before the actual read.
					while ((addrFileFS = Util.TryOpenFile(addrFile, FileAccess.Read, FileShare.Read)) == null)
					{
						Thread.Sleep(250);
					}

					addrFileFS.Close();

					using (var sr = new StreamReader(addrFile))
					{
						string line;

						while ((line = sr.ReadLine()) != null)
						{
							line = line.Trim();

							if (line != String.Empty && IsValidEmail(line) && !returnList.Contains(line))
							{
								returnList.Add(line);
							}
						}
					}
				}

				// add all from distlists
				if (Directory.Exists(Settings2.MailingListFolder))
				{
					try
					{
						var dir = new DirectoryInfo(Settings2.MailingListFolder);
						FileInfo[] finfo = dir.GetFiles("*.txt");

						foreach (FileInfo fi in finfo)
						{
							AddMailingListEmailsFromFile(returnList, fi.FullName);
						}
					}
					catch { }
				}
			}
			catch { }
		}

		private static void AddMailingListEmailsFromFile(IList<string> targetList, string filePath)
		{
			using (var sr = new StreamReader(filePath))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					line = line.Trim();
					if (line != String.Empty && IsValidEmail(line) && !targetList.Contains(line))
					{
						// is an email, add it to the list
						targetList.Add(line);
					}
				}
			}
		}

		/// <summary>
		/// Checks one address only; list names and "send to all" fail here.
		/// </summary>
		public static bool IsValidSingleEmail(string emailAddress)
		{
			return Regex.Match(emailAddress.Trim(), patternStrict).Success;
		}
	}
}
