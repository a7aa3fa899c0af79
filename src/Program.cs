/*
 * A command-line updater for a separately installed app that sits in the same folder. With no
 * arguments (or only --unmask) it reads the installed version from karen.json, asks the server for
 * its version list, and compares the first entry with the installed one. If the server's version
 * is newer, it backs up karen.dll, downloads the replacement and rewrites karen.json. Help and
 * info commands print text instead. Main makes each decision and calls FetchData for the version
 * list, and CreateHelp and CreateInfo for output.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Linq;
using Newtonsoft.Json;


namespace karen_update
{
    class Program
    {
        /// <summary>
        /// Base address for the version API and the download; Main replaces it when the
        /// KAREN_HOMEURL environment variable is set.
        /// </summary>
        public static string homeurl = "https://karen.evtaro.example";

        /// <summary>
        /// Installed version read from karen.json; it stays empty when that file is missing or
        /// unreadable, so help and info then omit the version suffix.
        /// </summary>
        public static string version = "";

        static void Main(string[] args)
        {
                  // The ?? keeps the built-in address only when the variable is not set at all; a
                  // variable set to an empty string still replaces it.
                  homeurl = Environment.GetEnvironmentVariable("KAREN_HOMEURL") ?? homeurl;
                  // Command Line Interface

                  // Folder
                  string separator = "\\";
                  string folder = Environment.CurrentDirectory;
                  // If the current directory has no backslash, splitting on it gives a single
                  // piece (upper bound 0), so the path is treated as Unix-style, for example
                  // "/home/u/app" gives "/".
                  if (folder.Split(separator).GetUpperBound(0) == 0) {
                    separator = "/";
                  }
                  string[] folderArr = folder.Split(separator);
                  // Last path segment, capitalised with the rest lowercased: "myApp" becomes
                  // "Myapp"; a trailing separator gives an empty segment and so an empty result.
                  string folderL = folderArr[folderArr.GetUpperBound(0)];
                  string folderF = folderL == "" ? "" : char.ToUpper(folderL.First()) + folderL.Substring(1).ToLower();

                  string parentFolder = folderArr[0];
                  // Rejoins every segment except the last, rebuilding the path of the directory
                  // one level up.
                  for (int i = 1; i < folderArr.GetUpperBound(0); i++) {
                    parentFolder = parentFolder + separator + folderArr[i];
                  }

                  // App folder
                  string appFolder = AppDomain.CurrentDomain.BaseDirectory;

                  // Karen CLI
                  ConsoleColor defaultForeColor = Console.ForegroundColor;
                  // Arguments are joined and split again on single spaces. With no arguments this
                  // yields [""], so command1 is empty and selects the update path.
                  string[] cmdArr = string.Join(' ', args).Trim().Split(' ');
                  // Upper-casing here and on each literal below makes every command match
                  // regardless of case, so "HELP" and "help" act the same.
                  string command1 = cmdArr[0].ToUpper();
                  string param2 = "";
                  if(cmdArr.GetUpperBound(0) > 0) {
                    param2 = cmdArr[1].ToUpper();
                  }
                  string param3 = "";
                  if(cmdArr.GetUpperBound(0) > 1) {
                    param3 = cmdArr[2].ToUpper();
                  }
                  string param4 = "";
                  if(cmdArr.GetUpperBound(0) > 2) {
                    param4 = cmdArr[3].ToUpper();
                  }
                  string param5 = "";
                  if(cmdArr.GetUpperBound(0) > 3) {
                    param5 = cmdArr[4].ToUpper();
                  }
                  // Becomes 1 once some output has been produced; if it is still 0 at the end, the
                  // short usage text is printed.
                  int cliClear = 0;
                  bool unmask = false;
                  string token = "";
                  // --unmask still runs the update path, but FetchData errors and the raw server
                  // reply are also printed.
                  if(command1 == ("--unmask").ToUpper()) {
                    command1 = "";
                    unmask = true;
                  }
                  // A missing karen.json is only tolerated for help and info; every other command,
                  // including the update, falls to the else branch below.
                  if(File.Exists(appFolder + separator + "karen.json")
                  || command1 == ("-h").ToUpper()
                  || command1 == ("help").ToUpper()
                  || command1 == ("--help").ToUpper()
                  || command1 == ("info").ToUpper()
                  || command1 == ("--info").ToUpper()
                  ) {
                    try {
                      // For help or info without karen.json, reading the file throws, the empty
                      // catch ignores it, and version stays "".
                      dynamic confData = JsonConvert.DeserializeObject(File.ReadAllText(appFolder + separator + "karen.json"));
                      if (confData.version != "") {
                        version = confData.version;
                      }
                      // A separate try lets the version survive even if reading the token fails;
                      // the token is carried into the rewritten karen.json.
                      try {
                        token = confData.token;
                      } catch {
                      }
                    } catch {
                    }
                    if (command1 == "") {
                      cliClear = 1;
                      // Read next version
                      string webData = "";
                      try {
                        // FetchData swallows its own errors and returns "", so a failed request
                        // shows up only when the reply is parsed or read below, and lands in the
                        // catch that reports the connection failure.
                        webData = FetchData(homeurl + "/api/karen/index.php", unmask);
                        if (unmask) {
                          Console.WriteLine(webData);
                        }
                        dynamic webDataJson = JsonConvert.DeserializeObject(webData);

                        if(webDataJson.versions != null) {
                          string latestVersion = webDataJson.versions[0].ToString();

                          // Version compares the numbers part by part, so "1.10.0" is newer than
                          // "1.2.0". A malformed or empty version string throws and also reaches
                          // the connection-failure catch.
                          Version nextVersion = new Version(latestVersion);
                          Version selfVersion = new Version(version);
                          if (nextVersion > selfVersion) {
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.WriteLine("Getting ready to update Karen v" + version + " to 'v" + latestVersion + "'...");
                            Console.ForegroundColor = defaultForeColor;

                            try {
                              // Removes any stale backup so the copy below does not fail because
                              // the target already exists.
                              if(File.Exists(appFolder + separator + "karen_" + version + ".dll")){
                                File.Delete(appFolder + separator + "karen_" + version + ".dll");
                              }
                              // The current assembly is kept as karen_<version>.dll before it is
                              // deleted, so a failed download can be undone.
                              File.Copy(appFolder + separator + "karen.dll", appFolder + separator + "karen_" + version + ".dll");
                              File.Delete(appFolder + separator + "karen.dll");
                              try {
                                Console.ForegroundColor = ConsoleColor.Green;

                                // Update
                                WebClient client = new WebClient();
                                string downloadLink = homeurl + "/download/?content=update";
                                // Downloads the new assembly to the old file name; any failure
                                // here or while writing the JSON goes to the rollback catch.
                                client.DownloadFile(downloadLink, appFolder + separator + "karen.dll");

                                // Create JSON
                                File.Delete(appFolder + separator + "karen.json");
                                // Records the new version and the previous token so the next run
                                // compares against the downloaded version.
                                string setJson = "{\"version\":\"" + latestVersion + "\",\"token\":\"" + token + "\"}";
                                var setFile = new StreamWriter(appFolder + separator + "karen.json");
                                setFile.Write(setJson);
                                setFile.Dispose();

                                // Success
                                Console.WriteLine("Karen successfully updated to v" + latestVersion + ".");
                                Console.ForegroundColor = defaultForeColor;
                              } catch {
                                Console.ForegroundColor = defaultForeColor;

                                // Rollback: the backup overwrites any partial download and is then
                                // removed. An exception here passes to the outer handler.
                                File.Copy(appFolder + separator + "karen_" + version + ".dll", appFolder + separator + "karen.dll", true);
                                File.Delete(appFolder + separator + "karen_" + version + ".dll");

                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("Update failed.\n");
                                Console.ForegroundColor = defaultForeColor;
                              }
                            } catch {
                              // Reached when the backup copy or delete fails, which is reported as
                              // missing folder permission; a backup that was already made is
                              // removed.
                              Console.ForegroundColor = ConsoleColor.Red;
                              Console.WriteLine("Karen does not have permission to update its own folder!");
                              Console.ForegroundColor = defaultForeColor;
                              if(File.Exists(appFolder + separator + "karen_" + version + ".dll")){
                                File.Delete(appFolder + separator + "karen_" + version + ".dll");
                              }
                            }
                          } else {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("Installed version of Karen is up to date.");
                            Console.ForegroundColor = defaultForeColor;
                          }
                        }
                      }
                      catch {
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        Console.Error.WriteLine("Could not connect to Evtaro Studio server.");
                        Console.ForegroundColor = defaultForeColor;
                      }
                    }
                    // Help
                    else if (command1 == ("-h").ToUpper()
                    || command1 == ("help").ToUpper()
                    || command1 == ("--help").ToUpper()
                    ) {
                      // Full help: title, description and both options.
                      cliClear = CreateHelp(separator, version, 1);
                    }
                    // Info
                    else if (command1 == ("info").ToUpper()
                    || command1 == ("--info").ToUpper()
                    ) {
                      cliClear = 1;
                      CreateInfo(version);
                    }
                  } else {
                    // Without karen.json the update cannot know the installed version, so only
                    // setup advice and the help option are shown.
                    cliClear = 1;
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.Error.WriteLine("\nMake sure Karen is installed and have permission to change its own files and folder. after executing Karen succesfully you can update karen");
                    Console.ForegroundColor = defaultForeColor;
                    Console.WriteLine("\nOptions:");

                    Console.WriteLine("-h|--help\t\tDisplay help.");

                    Console.WriteLine("\nMore Options:");
                    Console.WriteLine("   Read help for more options and commands.");
                  }
                  // Covers a command that matched nothing while karen.json exists: only the short
                  // usage text is printed.
                  if(cliClear == 0) {
                    cliClear = CreateHelp(separator, version, 0);
                  }
        }
        
        /// <summary>
        /// Performs a GET on the URL and returns the whole body decoded as UTF-8. On any exception
        /// it returns "", printing the exception to stderr only when showError is true.
        /// </summary>
        public static string FetchData(string url, bool showError) {
              string ret = "";

              try {
                WebResponse response = null;
                
                var request = (HttpWebRequest)WebRequest.Create(url);

                // Cache
                var requestCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.Default);
                // Also changes the process-wide default policy, so later HttpWebRequests use it
                // too.
                HttpWebRequest.DefaultCachePolicy = requestCachePolicy;
                request.CachePolicy = requestCachePolicy;

                // KeepAlive
                request.KeepAlive = false;

                // Set timeout
                request.Timeout = 60000;

                // Redirects are not followed, so the body comes from the response to this exact
                // URL.
                request.AllowAutoRedirect = false;
                request.PreAuthenticate = true;
                request.ContentType = "application/x-www-form-urlencoded";

                // Get Credentials
                request.Credentials = CredentialCache.DefaultCredentials;
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";

                // Get Encoding
                Encoding encoding = Encoding.UTF8;

                // GO
                response = request.GetResponse();

                // Create the reader for the response.
                var reader = new StreamReader(response.GetResponseStream(), encoding, true);

                // Reads the whole body at once; with a 60000 ms timeout, a request that hangs
                // fails after 60 seconds.
                ret = reader.ReadToEnd();

                // Clean
                response.Close();
                reader.Close();
                reader.Dispose();
              }
              catch(Exception e) {
                if (showError) {
                  Console.Error.WriteLine(e);
                }
              }
              return ret;
        }

        /// <summary>
        /// Prints the info text. A non-empty version is wrapped as a suffix, so "2.1" becomes "
        /// (v2.1)".
        /// </summary>
        private static void CreateInfo (string version = "") {
            if(version != "") {
              version = " (v" + version + ")";
            }

            Console.WriteLine(" ");
            Console.WriteLine("Copyright (C) Evtaro Studio. All rights reserved");
            Console.WriteLine("Updater for Karen" + version + " Evtaro Studio SDK");
            Console.WriteLine("Created by Ali Cyderel");
        }
        /// <summary>
        /// Prints the usage text; isfull 1 adds the title, description and --info option, and 0
        /// prints only -h|--help. The version gets the same " (vX)" suffix as in CreateInfo.
        /// </summary>
        private static int CreateHelp (string separator, string version = "", int isfull = 0) {
            if(version != "") {
              version = " (v" + version + ")";
            }
            
            if(isfull == 1) {
              Console.WriteLine("Updater for Karen" + version);
            }

            Console.WriteLine("\nUsage: karen-update [options]");

            if(isfull == 1) {
              Console.WriteLine("\nKaren-update is part of Evtaro Studio SDK.");
              Console.WriteLine("\nOptions:");
              Console.WriteLine("   -h|--help\t\t\tDisplay help.");
              Console.WriteLine("\n   --info\t\t\tDisplay Karen For Evtaro information.");
            } else {
              Console.WriteLine("\nOptions:");
              Console.WriteLine("   -h|--help\t\t\tDisplay help.");
            }

            // Returns 1 whatever isfull is, so callers can assign the result to cliClear to record
            // that output was shown.
            return 1;
        }
    }
}
