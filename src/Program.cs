/*
 * Loads every personal contact from the Mongo-backed database and either repairs each one's
 * PersonGuid or writes a snapshot file used by a later repair run. In edit mode, a contact whose
 * UserGuid and PersonGuid differ is pointed at its UserGuid when that guid names a contact marked
 * as a user. Otherwise, if a snapshot was loaded, the contact's saved directory/external-key pairs
 * are used to find a matching contact, whose PersonGuid is copied. In save mode, contacts with a
 * PersonGuid but no UserGuid are recorded with the keys of every contact sharing that PersonGuid,
 * and the list is written next to the executable. The mode comes from -f, -s or -c, or else from a
 * single keypress; the static fields carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SELDAREX_Database;
using SELDAREX_Logger;

namespace PersonalContactUserCleaner
{
    class Program
    {
        /// <summary>
        /// Shared database handle; GetPersonalContacts and getDirectory query it, so Main must call
        /// Initialize before either runs.
        /// </summary>
        private static CDatabaseMongo _mongo;
        /// <summary>
        /// Snapshot records: in edit mode it holds entries loaded from the file (kept only when F
        /// is chosen), and in save mode it collects new entries; null means no file-based lookup.
        /// </summary>
        private static List<MyPersonalContact> PCS;
        /// <summary>
        /// Relative name; Main rebases it onto the executable's directory before any read or write.
        /// </summary>
        private static String FileName = "PersonalContactsTemp.ser";

        static void Main(string[] args)
        {
            // Chooses, for the whole loop, between building the snapshot and editing contacts.
            bool save = false;

            _mongo = new CDatabaseMongo();
            _mongo.Initialize();

            List<CPersonalContact> Contacts = GetPersonalContacts();
            CLogger.Info("{0} PersonalContacts", Contacts.Count);
            Console.WriteLine("Retrieving the database OK: {0} PersonalContacts", Contacts.Count);
            // Resolving against the entry assembly's location means the same file is found
            // whatever the working directory is.
            FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), FileName);
            // If reading fails, the error is logged and PCS stays null, so the F choice is never
            // offered.
            if (File.Exists(FileName))
            {
                try
                {
                    using (Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                    {
                        XmlObjectSerializer serializer = new DataContractSerializer(typeof(List<MyPersonalContact>));
                        PCS = (List<MyPersonalContact>)serializer.ReadObject(stream);
                    }
                    // An empty list is treated like a missing file: the F option is neither
                    // accepted nor shown.
                    if (PCS != null && PCS.Count > 0)
                    {
                        Console.WriteLine("1 saved file was detected with {0} contacts!", PCS.Count);
                        CLogger.Info("1 saved file was detected with {0} contacts!", PCS.Count);
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                }
            }

            #region ask question
            // Stays true when no recognised argument applies; it then also decides whether the
            // program waits for a key before exiting.
            bool ask = true;
            if (args != null && args.Length > 0)
            {
                // Precedence is -f, then -s, then -c; -f is ignored unless a non-empty snapshot
                // was loaded, and unrecognised arguments fall back to the prompt.
                if (PCS != null && PCS.Count > 0 && args.Any(a => a.ToLower() == "-f"))
                {
                    CLogger.Info("File loaded.");
                    Console.WriteLine("File loaded. Processing...");
                    ask = false;
                }
                else if (args.Any(a => a.ToLower() == "-s"))
                {
                    // Drops any loaded snapshot so the save loop starts a fresh list instead of
                    // appending to old entries.
                    PCS = null;
                    save = true;
                    CLogger.Info("Backup was selected.");
                    Console.WriteLine("Saving...");
                    ask = false;
                }
                else if (args.Any(a => a.ToLower() == "-c"))
                {
                    // With PCS null, edit mode applies only the UserGuid rule and skips the file
                    // fallback.
                    PCS = null;
                    CLogger.Info("Processing.");
                    Console.WriteLine("Processing...");
                    ask = false;
                }
            }

            if (ask)
            {
                Console.WriteLine("Type: ");
                Console.WriteLine("  - C to continue");
                Console.WriteLine("  - S to save for later use");
                if (PCS != null && PCS.Count > 0) Console.WriteLine("  - F to load the detected file and continue");
                Console.Write("What do you want to do? ");
                // The key is compared case-insensitively; any key other than F, S or C logs End,
                // waits for one more key and exits without touching data.
                var key = Console.ReadKey();
                Console.WriteLine();
                if (PCS != null && PCS.Count > 0 && key.KeyChar.ToString().ToLower() == "f")
                {
                    CLogger.Info("File loaded.");
                    Console.WriteLine("File loaded. Processing...");
                }
                else if (key.KeyChar.ToString().ToLower() == "s")
                {
                    PCS = null;
                    save = true;
                    CLogger.Info("Backup was selected.");
                    Console.WriteLine("Saving...");
                }
                else if (key.KeyChar.ToString().ToLower() == "c")
                {
                    PCS = null;
                    CLogger.Info("Processing.");
                    Console.WriteLine("Processing...");
                }
                else
                {
                    PCS = null;
                    CLogger.Info("End.");
                    Console.WriteLine("End.");
                    Console.ReadKey();
                    return;
                }
            }

            #endregion

            // One-based position of the current contact, prefixed to each log line.
            int i = 0;
            foreach (CPersonalContact pc in Contacts)
            {
                i++;
                if (!save)
                {
                    //edit
                    try
                    {
                        // The comparison ignores case, so "AB" and "ab" count as equal and the
                        // contact is left alone here.
                        if (pc != null && !string.IsNullOrEmpty(pc.UserGuid) && !string.IsNullOrEmpty(pc.PersonGuid) && pc.UserGuid.ToLower() != pc.PersonGuid.ToLower())
                        {
                            // UserGuid is looked up as a contact Guid; getName returns an empty
                            // string for null, so the not-a-user log still works when nothing
                            // matches.
                            CContact user = _mongo.Queryable<CContact>().FirstOrDefault(c => c.Guid == pc.UserGuid);
                            if (user != null && user.IsUser)
                            {
                                pc.PersonGuid = pc.UserGuid;
                                var result = _mongo.Save(pc);
                                if (result.Ok) CLogger.Info(i + " - {0} modified SUCCESSFULLY", getName(user));
                                else CLogger.Info(i + " - {0} modified ERROR : {1}", getName(user), result.ErrorMessage);
                            }
                            else
                            {
                                CLogger.Info(i + " - {0} is not a user", getName(user));
                            }
                        }
                        else if (pc != null && PCS != null)
                        {
                            var mypcfile = PCS.FirstOrDefault(p => p.Guid == pc.Guid);
                            if (mypcfile != null)
                            {
                                //we got it
                                CContact user = null;
                                // ExternalKeys holds "dirGuid:externalKey" pairs joined by '/', as
                                // built in save mode; "d1:k1/d2:k2" gives two lookups and the
                                // first match wins. A pair without ':' throws, and the catch below
                                // logs it and moves on.
                                string[] exKeys = mypcfile.ExternalKeys.Split('/');
                                if (exKeys != null && exKeys.Length > 0)
                                {
                                    foreach (string exKey in exKeys)
                                    {
                                        string dirGuid = exKey.Split(':')[0];
                                        string externalkey = exKey.Split(':')[1];
                                        user = _mongo.Queryable<CContact>().FirstOrDefault(c => c.DirectoryInfos != null && c.DirectoryInfos.DirectoryGuid == dirGuid && c.DirectoryInfos.ExternalKey == externalkey);
                                        if (user != null) break;
                                    }
                                }

                                // Saves only when the PersonGuid actually changes; a match that
                                // already agrees is just logged.
                                if (user != null && pc.PersonGuid != user.PersonGuid)
                                {
                                    pc.PersonGuid = user.PersonGuid;
                                    var result = _mongo.Save(pc);
                                    if (result.Ok) CLogger.Info(i + " - {0} modified SUCCESSFULLY (with old contact in file)", getName(user));
                                    else CLogger.Info(i + " - {0} modified ERROR (with old contact in file) : {1}", getName(user), result.ErrorMessage);
                                }
                                else if (user != null) CLogger.Info(i + " - contact already good");
                                else CLogger.Info(i + " - old contact not found in new database");
                            }
                            else CLogger.Info(i + " - contact (pcid={0}) not found in file", pc.Guid);
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures are logged per contact and the loop continues with the next
                        // one.
                        CLogger.Error(e);
                    }
                }
                else
                {
                    //save
                    if (PCS == null) PCS = new List<MyPersonalContact>();

                    try
                    {
                        // Only contacts with a PersonGuid but no UserGuid are recorded, which are
                        // the ones the UserGuid rule cannot repair.
                        if (pc != null && string.IsNullOrEmpty(pc.UserGuid) && !string.IsNullOrEmpty(pc.PersonGuid))
                        {
                            // Every contact sharing this person supplies a candidate key for the
                            // later lookup.
                            CContact[] contacts = _mongo.Queryable<CContact>().Where(c => c.PersonGuid == pc.PersonGuid).ToArray();
                            if (contacts != null && contacts.Length > 0)
                            {
                                string exKeys = "";
                                foreach (CContact c in contacts)
                                {
                                    if (c != null && c.DirectoryInfos != null && !string.IsNullOrEmpty(c.DirectoryInfos.ExternalKey))
                                    {
                                        // Two keyed contacts yield "d1:k1/d2:k2"; contacts without
                                        // an external key add nothing, and a person with no keyed
                                        // contact is not recorded.
                                        if (!string.IsNullOrEmpty(exKeys)) exKeys += "/";
                                        exKeys += c.DirectoryInfos.DirectoryGuid + ":" + c.DirectoryInfos.ExternalKey;
                                    }
                                }
                                if (!string.IsNullOrEmpty(exKeys))
                                {
                                    PCS.Add(new MyPersonalContact()
                                    {
                                        Guid = pc.Guid,
                                        UserGuid = pc.UserGuid,
                                        PersonGuid = pc.PersonGuid,
                                        ExternalKeys = exKeys
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CLogger.Error(e);
                    }
                }


                // Pauses 10 ms per contact, so 1000 contacts spend at least ten seconds in sleeps.
                System.Threading.Thread.Sleep(10);
                CLogger.Info(i + " - done end");
            }

            if (save)
            {
                // When no contact qualified, nothing is written and any existing file is left as
                // it was.
                if (PCS != null && PCS.Count > 0)
                {
                    CLogger.Info("Saving");
                    try
                    {
                        // The previous snapshot is deleted before writing, so a failure during
                        // serialization leaves no file behind.
                        if (File.Exists(FileName)) File.Delete(FileName);

                        using (Stream stream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            XmlObjectSerializer serializer = new DataContractSerializer(typeof(List<MyPersonalContact>));
                            serializer.WriteObject(stream, PCS);
                        }
                    }
                    catch (Exception e)
                    {
                        CLogger.Error(e);
                    }
                }
            }

            Console.WriteLine("Finished.");
            // Waits only in prompt mode, so runs driven by arguments finish without input.
            if (ask) Console.ReadKey();
        }

        /// <summary>
        /// Reads the whole collection into memory; Main iterates this list once.
        /// </summary>
        private static List<CPersonalContact> GetPersonalContacts()
        {
            return _mongo.Queryable<CPersonalContact>().ToList();
        }

        /// <summary>
        /// Returns "dirGuid/name", "dirGuid/nonexisting" when the directory record is absent, or
        /// "no dir" when the contact has no directory info.
        /// </summary>
        private static string getDirectory(CContact contact)
        {
            string result = "no dir";
            if (contact == null || contact.DirectoryInfos == null) return result;

            result = contact.DirectoryInfos.DirectoryGuid;
            CDirectory dir = _mongo.Queryable<CDirectory>().FirstOrDefault(d => d.Guid == result);
            if (dir != null) result += "/" + dir.Name;
            else result += "/nonexisting";

            return result;
        }

        /// <summary>
        /// Joins the non-empty parts with spaces; with no first name the result starts with a
        /// space, e.g. Lastname "Doe" and Company "X" give " Doe X", and null gives "".
        /// </summary>
        private static string getName(CContact contact)
        {
            string result = "";
            if (contact == null) return result;
            if (!string.IsNullOrEmpty(contact.Firstname)) result += contact.Firstname;
            if (!string.IsNullOrEmpty(contact.Lastname)) result += " " + contact.Lastname;
            if (!string.IsNullOrEmpty(contact.Company)) result += " " + contact.Company;
            return result;
        }
    }

    /// <summary>
    /// Record shape written to and read back from the snapshot file by DataContractSerializer;
    /// ExternalKeys holds the '/'-joined "dirGuid:externalKey" pairs.
    /// </summary>
    [Serializable]
    class MyPersonalContact
    {
        public string Guid;
        public string UserGuid;
        public string PersonGuid;
        public string ExternalKeys;
    }
}
