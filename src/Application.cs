/*
 * Parses key=value command-line arguments, points log4net at a log file under the log path named
 * after the input file, runs the PST extraction and writes the resulting counts as one line of
 * JSON beside the logs. Main returns 0 when every step completes and 1 when any step throws,
 * logging the exception only if logging was already configured by then. The progress-bar helper
 * draws a 30-cell bar on the current console line, followed by a count and a folder name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using log4net;
using log4net.Config;

namespace PSTExtractor
{
    class Application
    {
        /// <summary>
        /// Stays null until log4net is configured, so a failure before that point (license, a
        /// missing argument) reaches the catch block, where the null-conditional calls skip logging
        /// and 1 is still returned.
        /// </summary>
        private static ILog Logger;
        private static int Main(string[] args)
        {
            try
            {
                License license = new License();
                license.SetLicense("Aspose.Email.lic");
                Dictionary<string, string> arguments = new Dictionary<string, string>();
                for (int i = 0; i < args.Length; i++)
                {
                    // The split limit of 2 keeps any later '=' inside the value, e.g.
                    // "output=/data/a=b" gives key "output" and value "/data/a=b". An argument
                    // without '=' has no second element, and a repeated key makes Add throw;
                    // either ends in exit code 1.
                    string[] arg = args[i].Split('=', 2);
                    arguments.Add(arg[0], arg[1]);
                }

                // These three keys are required, and the indexer throws when one is absent;
                // outputDirPostfix is optional and stays null when not given.
                string inputPath = arguments["input"];
                string outputPath = arguments["output"];
                string logPath = arguments["logpath"];
                string outputDirPostfix;
                string infilename = Path.GetFileName(inputPath);
                arguments.TryGetValue("outputDirPostfix", out outputDirPostfix);
                
                // Set before Configure so that the configuration sees it when it loads, e.g.
                // logpath /var and input /mail/a.pst give /var/logs/a.pst/PSTExtractor.
                log4net.GlobalContext.Properties["LogFileName"] = Path.Combine(logPath, "logs", infilename, "PSTExtractor");
                XmlConfigurator.Configure();
                Logger = LogManager.GetLogger("root");


                Logger.Debug("Extacting PST " + inputPath);

                PSTExtractor pSTExtractor = new PSTExtractor(inputPath, outputPath, logPath, outputDirPostfix, Logger);

                long totalItemsInPST = 0;
                long totalEMLsGenerated = 0;
                long totalItemsSkipped = 0;
                pSTExtractor.ExtractItems(ref totalItemsInPST, ref totalEMLsGenerated, ref totalItemsSkipped);

                Logger.Debug("Total Items in PST = " + totalItemsInPST);
                Logger.Debug("Total EMLs created = " + totalEMLsGenerated);
                Logger.Info("Total Items without PR_INTERNET_MESSAGE_ID_W = " + totalItemsSkipped);
                
                // Only numbers are substituted, so no JSON escaping is needed, e.g.
                // {"totalMailItems": 120, "extractedMailItems": 118}.
                String json = "{\"totalMailItems\": <TOTALITEMS>, \"extractedMailItems\": <EXTACTEDITEMS>}";
                json = json.Replace("<TOTALITEMS>", totalItemsInPST.ToString());
                json = json.Replace("<EXTACTEDITEMS>", totalEMLsGenerated.ToString());
                
                // CreateText overwrites the result file from any earlier run on an input with the
                // same file name.
                using (StreamWriter sw = File.CreateText(Path.Combine(logPath, "logs", infilename, "extraction-result.log")))
                {
                    sw.WriteLine(json);
                }
            }
            catch(Exception ex)
            {
                Logger?.Error("Exception: " + ex.Message, ex);
                Logger?.Error("Exiting. Returning Error code: 1");
                return 1;
            }

            Logger.Debug("Exiting PSTExtractor gracefully.");
            return 0;
        }

        static private void drawTextProgressBar(int progress, int total, FolderInfo folderInfo)
        {
            //draw empty progress bar
            Console.CursorLeft = 0;
            Console.Write("["); //start

            Console.CursorLeft = 32;
            Console.Write("]"); //end
            Console.CursorLeft = 1;
            // Cells per item, e.g. total 60 gives 0.5, so progress 10 keeps the loop running while
            // i < 5 and fills five cells.
            float onechunk = 30.0f / total;

            //draw filled part
            int position = 1;
            for (int i = 0; i < onechunk * progress; i++)
            {
                Console.BackgroundColor = ConsoleColor.Gray;
                Console.CursorLeft = position++;
                Console.Write(" ");
            }

            //draw unfilled part
            for (int i = position; i <= 31; i++)
            {
                // Fills every remaining cell up to column 31, so the bar always spans the columns
                // between the two brackets.
                Console.BackgroundColor = ConsoleColor.Green;
                Console.CursorLeft = position++;
                Console.Write(" ");
            }

            //draw totals
            Console.CursorLeft = 35;
            Console.BackgroundColor = ConsoleColor.Black;

            // The trailing blanks overwrite characters left over from a longer previous line.
            Console.Write(progress.ToString() + " of " + total.ToString() + "    " + folderInfo.DisplayName ); //blanks at the end remove any excess
        }
    }
}
