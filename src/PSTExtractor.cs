/*
 * Walks the folder tree of a PST file depth first and writes each message of the mail folders as
 * an .eml file named after its Internet message id, plus a .meta JSON file holding conversation
 * id, signed/encrypted attributes, status flags, size and categories. Counters collect on the
 * instance across the whole walk and are copied into the caller's ref arguments only after it
 * ends. A message without an id property gets a timestamp-plus-random name and, once saved, is
 * renamed to the Message-ID read back from the written file. SavedEmlFiles gives a suffix to an id
 * that repeats within one run.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PSTExtractor
{
    class PSTExtractor
    {
        private ILog Logger;
        /// <summary>
        /// Added to for each exported folder by its message count, before any of its messages is
        /// saved.
        /// </summary>
        private long TotalItemsInPST;
        private long TotalEMLsGenerated;
        /// <summary>
        /// Counts messages without the message id property; these are still saved and are also
        /// included in TotalEMLsGenerated.
        /// </summary>
        private long TotalItemsSkipped;
        /// <summary>
        /// Full paths of the .eml files written in this run, recorded under their final name after
        /// any rename, in the same string form used for the collision check.
        /// </summary>
        private HashSet<string> SavedEmlFiles = new HashSet<string>();

        string InputPath = "";
        string OutputPath = "";
        string LogPath = "";
        string OutputDirPostfix = "";

        public PSTExtractor(string inputPath, string outputPath, string logPath, string outputDirPostfix, ILog logger)
        {
            this.Logger = logger;
            this.InputPath = inputPath;
            this.OutputPath = outputPath;
            this.LogPath = logPath;
            this.OutputDirPostfix = outputDirPostfix;
        }

        /// <summary>
        /// Builds the root output directory, e.g. output /out, input /mail/a.pst and postfix x give
        /// /out/a.pst-x/, then runs the recursive walk before copying the totals out.
        /// </summary>
        public void ExtractItems(ref long totalItemsInPST, ref long totalEMLsGenerated, ref long totalItemsSkipped)
        {
            
            using PersonalStorage personalStorage = PersonalStorage.FromFile(InputPath);
            FolderInfo folderInfo = personalStorage.RootFolder;
            string infilename = Path.GetFileName(InputPath);
            string emlDir = OutputPath + Path.DirectorySeparatorChar + infilename;
            // A null or empty postfix leaves the directory named after the input file alone.
            if(this.OutputDirPostfix != null && this.OutputDirPostfix != "")
            {
                emlDir = emlDir + "-" + this.OutputDirPostfix + Path.DirectorySeparatorChar;
            }
            else
            {
                emlDir = emlDir + Path.DirectorySeparatorChar;
            }
            ExtractMsgFiles(personalStorage, folderInfo, emlDir);

            totalItemsInPST = TotalItemsInPST;
            totalEMLsGenerated = TotalEMLsGenerated;
            totalItemsSkipped = TotalItemsSkipped;
        }


        void ExtractMsgFiles(PersonalStorage personalStorage, FolderInfo folderInfo, string emlDir)
        {
            // Only note, IMAP and classless folders are exported; other folders export nothing,
            // but their subfolders are still visited below.
            if (folderInfo.ContainerClass == "IPF.Note" || folderInfo.ContainerClass == "" || folderInfo.ContainerClass == "IPF.Imap")
            {
                Logger.Debug("Creating folder " + emlDir);
                try
                {
                    // CreateDirectory does nothing when the directory exists; a failure is only
                    // logged and processing goes on to the message saves.
                    System.IO.Directory.CreateDirectory(emlDir);
                }
                catch(Exception ex)
                {
                    Logger.Error("Exception: " + ex.Message, ex);
                }
                
                var messageInfoCollection = folderInfo.GetContents();

                long totalmessagesinfolder = messageInfoCollection.Count;

                Logger.Debug("Processing folder " + folderInfo.DisplayName + ", Total Messages Found in PST Folder: " + totalmessagesinfolder);
                this.TotalItemsInPST += totalmessagesinfolder;
                

                foreach (MessageInfo messageInfo in messageInfoCollection)
                {
                    // Looks up the id property per message by entry id; null means the message has
                    // none.
                    MapiProperty internetMessageIdProperty = personalStorage.ExtractProperty(messageInfo.EntryId, MapiPropertyTag.PR_INTERNET_MESSAGE_ID_W);
                    string generatedId = "";
                    bool idFound = true;
                    if (internetMessageIdProperty == null) {
                        Logger.Debug("Generating new id " + messageInfo.Subject + " because property PR_INTERNET_MESSAGE_ID_W does not exist");
                        this.TotalItemsSkipped++;
                        idFound = false;
                        generatedId = GenerateId();
                    }

                    string internetMessageId = "";
                    if (internetMessageIdProperty != null)
                    {
                        internetMessageId = internetMessageIdProperty.GetString();
                    }
                    else
                    {
                        internetMessageId = generatedId;
                    }

                    // remove errorous characters from file name
                    string InvalidFileNameChars = new string(Path.GetInvalidFileNameChars());
                    // Strips characters the OS forbids in file names, so the removed set differs
                    // by platform, e.g. on Unix "<a/b@host>" becomes "<ab@host>".
                    for (int i = 0; i < InvalidFileNameChars.Length; i++)
                    {
                        char character = InvalidFileNameChars[i];
                        internetMessageId = internetMessageId.Replace(character.ToString(), "");
                    }

                    // At the root emlDir already ends in a separator, so this path holds a doubled
                    // separator there; the same concatenation is used when recording and comparing
                    // paths, so lookups still match.
                    string emlFileName = emlDir + Path.DirectorySeparatorChar + internetMessageId + ".eml";
                    if (SavedEmlFiles.Contains(emlFileName))
                    {
                        // another message of this folder has the same id: keep both
                        internetMessageId += "-" + GenerateId();
                        // The suffix is a fresh generated id, giving the original id, a dash, 17
                        // timestamp digits and 4 random digits.
                        emlFileName = emlDir + Path.DirectorySeparatorChar + internetMessageId + ".eml";
                    }
                    //extract message from personal storage
                    MapiMessage mapiMessage = personalStorage.ExtractMessage(messageInfo);

                    // save message as EML
                    mapiMessage.Save(emlFileName, SaveOptions.DefaultEml);

                    if (idFound == false)
                    {
                        // Reads the Message-ID header back from the saved file; an empty result
                        // keeps the generated name.
                        string messageIdfromFile = GetMId(emlFileName);
                        if(messageIdfromFile != "")
                        {
                            string newFileName = RenameFileToMessageID(emlFileName, RemoveInvalidFileNameChars(messageIdfromFile));
                            // When the rename fails it returns an empty string, so the id falls
                            // back to the name of the file that was actually saved.
                            internetMessageId = Path.GetFileNameWithoutExtension(newFileName != "" ? newFileName : emlFileName);

                            Logger.Info("Saving file " + newFileName + " Type:" + messageInfo.MessageClass);
                        }
                        else
                        {
                            Logger.Info("Saving file " + emlFileName + " Type:" + messageInfo.MessageClass);
                        }
                    }
                    else
                    {
                        Logger.Info("Saving file " + emlFileName + " Type:" + messageInfo.MessageClass);
                    }

                    // Records the final name so that a later message with the same id in this run
                    // gets a suffix.
                    SavedEmlFiles.Add(emlDir + Path.DirectorySeparatorChar + internetMessageId + ".eml");
                    Logger.Info("Saving Meta File " + emlDir + Path.DirectorySeparatorChar + internetMessageId + ".meta");
                    SaveMetaDataFile(emlDir + Path.DirectorySeparatorChar + internetMessageId, personalStorage, messageInfo, mapiMessage);

                    this.TotalEMLsGenerated++;
                }
            }
            else
            {
                Logger.Debug("Skipping folder " + folderInfo.DisplayName + " of type " + folderInfo.ContainerClass);
            }
            
            // Recursion happens for every folder, exported or skipped, so mail folders nested
            // under other folder types are still reached.
            if (folderInfo.HasSubFolders)
            {
                // process subfolders
                foreach (FolderInfo subFolderInfo in folderInfo.GetSubFolders())
                {
                    // Folder display names are cleaned the same way as ids, and trailing dots and
                    // spaces are trimmed, e.g. "Archive. " becomes "Archive".
                    string subFolderName = RemoveInvalidFileNameChars(subFolderInfo.DisplayName).TrimEnd('.', ' ');
                    string subFolderPath = emlDir + Path.DirectorySeparatorChar + subFolderName;
                    ExtractMsgFiles(personalStorage, subFolderInfo, subFolderPath);
                }
            }
        }


        /// <summary>
        /// Scans lines in order and returns the text inside the first &lt;...&gt; pair on the first
        /// header-like line that has one, e.g. "Message-ID: &lt;abc@host&gt;" gives "abc@host". The
        /// match is case-sensitive and the lazy group stops at the first '&gt;'; a matching line
        /// without brackets is passed over, and "" is returned when the file is absent or nothing
        /// matches.
        /// </summary>
        private string GetMId(string strFileName)
        {
            string strReturnMId = "";
            if (File.Exists(strFileName))
            {
                // Open the text file using a stream reader.
                
                using (StreamReader sr = new StreamReader(strFileName))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        if(line.Contains("Message-ID:"))
                        {
                            // Define the start and end delimiters
                            String startDelimiter = "<";
                            String endDelimiter = ">";

                            // Escape the delimiters to be safe
                            String escapedStart = Regex.Escape(startDelimiter);
                            String escapedEnd = Regex.Escape(endDelimiter);

                            // Define the regex pattern to match text between the delimiters
                            String pattern = escapedStart + "(.*?)" + escapedEnd;

                            // Use the Regex.Match method to find the first match in the text
                            Match match = Regex.Match(line, pattern);

                            // Check if the pattern was found
                            if (match.Success)
                            {
                                // Extract the text between the delimiters
                                strReturnMId = match.Groups[1].Value;
                                Logger.Info("Found Message Id: " + strReturnMId + "  from .eml file");
                                break;
                            }
                        }
                        
                    }
                    
                }
            }
            return strReturnMId;
        }

        private string RenameFileToMessageID(string strFileName, string MsgId)
        {
            string directoryPath = Path.GetDirectoryName(strFileName);
            string fileExtension = Path.GetExtension(strFileName);
            string newFileName = string.Format("{0}{1}", MsgId, fileExtension);
            string newFilePath = Path.Combine(directoryPath, newFileName);

            try
            {
                File.Move(strFileName, newFilePath);
                Logger.Info("File successfully renamed to: " + newFileName);
                return newFilePath;
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while renaming the file: " + ex.Message, ex);
                return "";
            }

        }

        private static string RemoveInvalidFileNameChars(string name)
        {
            // A null name yields an empty string rather than throwing.
            string result = name ?? "";
            foreach (char character in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(character.ToString(), "");
            }
            return result;
        }

        private static String GenerateId()
        {
            // Gives 17 timestamp digits followed by 4 random digits from 1000 to 9999; two calls
            // in the same millisecond share a value with a 1 in 9000 chance.
            return DateTime.Now.ToString("yyyyMMddHHmmssfff") + new Random().Next(1000, 10_000).ToString();
        }

        private void SaveMetaDataFile(string emlFileName, PersonalStorage personalStorage, MessageInfo messageInfo, MapiMessage mapiMessage)
        {
            // Every section after the first begins with a comma; the final rebuild drops the
            // leading brace and any leading commas, so any subset of sections yields a well-formed
            // start.
            string metaDataContent = "{";



            // Conversation ID
            long convIdPropTag = 2149646339;
            MapiProperty convIdProp = personalStorage.ExtractProperty(messageInfo.EntryId, convIdPropTag);
            string convId = "";
            if (convIdProp != null)
            {
                convId = convIdProp.ToString();
            }
            if (!String.IsNullOrEmpty(convId))
            {
                // Written unquoted, exactly as the property's ToString gives it.
                metaDataContent += "\"conversationId\":" + convId;
            }



            var attributes = ""; // IsSigned, IsEncrypted
            long messageFlagProp = 2167144479;
            MapiProperty flagProp = personalStorage.ExtractProperty(messageInfo.EntryId, messageFlagProp);
            if (flagProp != null)
            {
                // The object is opened whenever the property exists, so when neither content type
                // appears in its string form the result is "attributes":{}.
                metaDataContent += ",\"attributes\":{";
                bool bIsSigned = false;
                bool bIsEncrypted = false;
                string messageFlagValue = flagProp.ToString();
                if (messageFlagValue.Contains("application/pkcs7-signature"))
                {
                    bIsSigned = true;
                }
                if (messageFlagValue.Contains("application/pkcs7-mime"))
                {
                    bIsEncrypted = true;
                }

                if (bIsSigned)
                {
                    attributes = "\"IsSigned\":\"true\"";
                }
                if (bIsEncrypted)
                {
                    if (bIsSigned)
                    {
                        attributes += ",";
                    }
                    attributes += "\"IsEncrypted\":\"true\"";
                }
                metaDataContent += attributes + "}";
            }

            //"flags":"uf"

            String flags = "";


            // check attachments
            MapiProperty hasAttachProp = personalStorage.ExtractProperty(messageInfo.EntryId, 2157117471);
            // Only the presence of this property adds "f"; its value is not read.
            if (hasAttachProp != null)
            {
                flags += "f";
            }

            MapiProperty verbExecutedProp = personalStorage.ExtractProperty(messageInfo.EntryId, MapiPropertyTag.PR_LAST_VERB_EXECUTED);
            if (verbExecutedProp != null)
            {
                string verbExecutedValue = verbExecutedProp.ToString();
                // Values are compared as strings; 102 or 103 add "r", 104 or 108 add "w", and any
                // other value adds nothing.
                if (verbExecutedValue == "102" || verbExecutedValue == "103")
                {
                    flags += "r";
                }else if(verbExecutedValue == "104" || verbExecutedValue == "108")
                {
                    flags += "w";
                }
            }

            // messageFlags unset
            if ((mapiMessage.Flags & MapiMessageFlags.MSGFLAG_READ) != MapiMessageFlags.MSGFLAG_READ)
            {
                // Letters are appended in a fixed order, e.g. attachment property present, verb
                // 102, unread, has-attachment bit set and importance 2 give "frua!".
                flags += "u";
            }
            if ((mapiMessage.Flags & MapiMessageFlags.MSGFLAG_HASATTACH) == MapiMessageFlags.MSGFLAG_HASATTACH)
            {
                flags += "a";
            }
            if ((mapiMessage.Flags & MapiMessageFlags.MSGFLAG_UNSENT) == MapiMessageFlags.MSGFLAG_UNSENT)
            {
                flags += "d";
            }
            if ((mapiMessage.Flags & MapiMessageFlags.MSGFLAG_FROMME) == MapiMessageFlags.MSGFLAG_FROMME)
            {
                flags += "s";
            }

            MapiProperty mapiMessageImportance = personalStorage.ExtractProperty(messageInfo.EntryId, MapiPropertyTag.PR_IMPORTANCE);
            if (mapiMessageImportance != null)
            {
                string impValue = mapiMessageImportance.ToString();
                // Only the values 0, 1 and 2 map to a letter; any other importance adds none.
                if( impValue == "0")
                {
                    flags += "?";
                }else if (impValue == "1")
                {
                    flags += "+";
                }
                else if (impValue == "2")
                {
                    flags += "!";
                }
            }
           
            //append flags
            if (!String.IsNullOrEmpty(flags))
            {
                // The flags key appears only when at least one letter was set.
                metaDataContent += ",\"flags\":\"" + flags +"\"";
            }

            //size
            MapiProperty sizeProp = personalStorage.ExtractProperty(messageInfo.EntryId, MapiPropertyTag.PR_MESSAGE_SIZE);
            if (sizeProp != null)
            {
                string sizeStr = sizeProp.ToString();
                if (!String.IsNullOrEmpty(sizeStr))
                {
                    // Written unquoted, like the conversation id.
                    metaDataContent += ",\"size\":" + sizeStr;
                }
            }

            //tagnames
            string tagsStr = "";
            // Categories are joined with commas, e.g. Red and Work give "Red,Work".
            string[] categories = mapiMessage.Categories;
            if (categories != null)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    if (i == 0)
                    {
                        tagsStr += categories[i];
                    }
                    else
                    {
                        tagsStr += "," + categories[i];
                    }
                    
                }
            }

            if (!String.IsNullOrEmpty(tagsStr))
            {
                // Backslashes are escaped before quotes, so the backslashes added for quotes are
                // not doubled again.
                metaDataContent += ",\"tagNames\":\"" + tagsStr.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }



            // E.g. "{,\"flags\":\"u\",\"size\":2048" becomes {"flags":"u","size":2048}; with no
            // sections at all the result is {}.
            metaDataContent = "{" + metaDataContent.Substring(1).TrimStart(',') + "}";
            

            // CreateText overwrites a .meta file already at this path.
            using (StreamWriter sw = File.CreateText(emlFileName + ".meta"))
            {
                sw.WriteLine(metaDataContent);
            }
        }
    }
}
