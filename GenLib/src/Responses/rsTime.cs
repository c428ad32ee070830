/*
 * Handles two kinds of server response from the queue. rsClock sets the device clock from the
 * server's time. rsUpgrade downloads the files listed in an upgrade response through piDownload,
 * may run a server-supplied batch script, and may reload the config. Both read their values from
 * attributes and nodes of the response's XML data.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace GenLib.Responses
{
    public class rsClock
    {

        [DllImport("kernel32.dll", EntryPoint="SetSystemTime", SetLastError=true)]
        public static extern bool SetSystemTime([In] ref SYSTEMTIME st);   // Param is by reference
        
        public static void Process(GenLib.Threads.QResponse pqr)
        {
            try
            {
                DateTime dtServerDateTime;
                dtServerDateTime = GenLib.Utils.General.FromProgressDateTime(pqr.XmlData.GetXmlAttribute("SvrDT"));

                // Values at or below DateTime.MinValue are not applied. SetSystemTime reads the
                // fields as UTC, and fields not set here, such as milliseconds, keep their default
                // values.
                if(dtServerDateTime > DateTime.MinValue)
                {
                    SYSTEMTIME st = new SYSTEMTIME();

                    st.wYear = (short)dtServerDateTime.Year;
                    st.wMonth = (short)dtServerDateTime.Month;
                    st.wDay = (short)dtServerDateTime.Day;
                    st.wHour = (short)dtServerDateTime.Hour;
                    st.wMinute = (short)dtServerDateTime.Minute;
                    st.wSecond = (short)dtServerDateTime.Second;

                    SetSystemTime(ref st);
                }

            }
            catch (Exception ex)
            {
                GenLib.Utils.Log.Add(ex.Message, "Unable to set date/time to server date/time");
            }
            // This runs outside the try, so the queue entry is marked processed even when parsing
            // or setting the clock fails.
            GenLib.Threads.tQueue.ResponseProcessed(pqr.QueueId);
        }
    }






    public class rsUpgrade
    {

        /// <summary>
        /// Returns false with psError set when there is nothing to do or a download fails.
        /// pbRestart is written only when a script is present.
        /// </summary>
        public static bool Process(GenLib.Threads.QResponse pqr,ref string psError,ref bool pbRestart)
        {
            string sDownloadBaseUrl=GenLib.Threads.tQueue.ServerSyncUrl;
            // Keeps the sync URL up to and including its last '/', so relative download names
            // resolve in the same folder; with no '/' the base is empty.
            sDownloadBaseUrl=sDownloadBaseUrl.Substring(0,sDownloadBaseUrl.LastIndexOf("/")+1);

            GenLib.Utils.XmlLib xmlLib=pqr.XmlData;
            string sScript="";

            XmlNode xn=xmlLib.GetXmlNode("out/script");
            if(xn != null)
            {
                sScript=xn.InnerText;
            }

            string sDownloadTitle="";
            string sUpgradeDone="";
            if(xmlLib.GetXmlAttribute("cab")!="")
            {
                sDownloadTitle="Downloading files for upgrade to " + xmlLib.GetXmlAttribute("cab");
                sUpgradeDone="Upgrade to " + xmlLib.GetXmlAttribute("cab") + " successful";
            }
            if(xmlLib.GetXmlAttribute("config")!="") 
            {
                if(sDownloadTitle=="")
                {
                    sDownloadTitle="Downloading files required for config change to " + xmlLib.GetXmlAttribute("config");
                    sUpgradeDone="Configuration change to " + xmlLib.GetXmlAttribute("config") + " successful";
                }
                else
                {
                    sDownloadTitle=sDownloadTitle + " and config change to " + xmlLib.GetXmlAttribute("config");
                    sUpgradeDone=sUpgradeDone + ", config change to " + xmlLib.GetXmlAttribute("config") + " successful";
                }
            }

            if(xmlLib.GetXmlAttribute("dlist") == "" && sScript == "") 
            {
                psError="Upgrade details are empty, unable to upgrade";
                return false;
            }

            // nlist, flist and dlist are parallel comma-separated lists read at the same index, so
            // nlist and dlist need at least as many entries as flist. An entry with an empty URL
            // is skipped, and a URL not starting with "http" in any case gets the base prepended.
            string[] arrayNames=xmlLib.GetXmlAttribute("nlist").Split(new char[]{','});
            string[] arrayFiles=xmlLib.GetXmlAttribute("flist").Split(new char[]{','});
            string[] arrayDownload=xmlLib.GetXmlAttribute("dlist").Split(new char[]{','});

            for(int i=0;i<arrayFiles.Length;i++)
            {
                string sUrl=arrayDownload[i];
                if(sUrl != "")
                {
                    if(!sUrl.ToLower().StartsWith("http"))
                    {
                        sUrl=sDownloadBaseUrl + sUrl;
                    }

                    if(!GenLib.PIForms.piDownload.DownloadFile(sDownloadTitle,arrayNames[i],sUrl,arrayFiles[i],ref psError))
                    {
                        psError=psError + " (" + arrayNames[i] + ")";
                        return false;
                    }
                }
            }

            //If a config document is received, flag is created to reload config
            bool bConfigUpdated=(xmlLib.GetXmlAttribute("ReloadConfig") == bool.TrueString);

            if(sScript!="")
            {
                pbRestart=(xmlLib.GetXmlAttribute("Restart") == bool.TrueString);

                if(System.IO.File.Exists("upgrade\\rms_upgrader.bat"))
                {
                    System.IO.File.Delete("upgrade\\rms_upgrader.bat");
                }
                if(!System.IO.Directory.Exists("upgrade"))
                {
                    System.IO.Directory.CreateDirectory("upgrade");
                }
                System.IO.StreamWriter sw=System.IO.File.CreateText("upgrade\\rms_upgrader.bat");

                // The trimmed script is written to a fresh batch file on each call.
                sw.WriteLine(sScript.Trim());
                sw.Close();

                System.Diagnostics.ProcessStartInfo psi=new System.Diagnostics.ProcessStartInfo("upgrade\\rms_upgrader.bat");
                System.Diagnostics.Process p=System.Diagnostics.Process.Start(psi);
                // Without a restart the call blocks until the script ends. With a restart the
                // application is closed, and the config reload below is skipped.
                if(!pbRestart)
                {
                    p.WaitForExit();
                }
                else
                {
                    //Nicely close
                    Events.OnApplicationClose();
                    return true;
                }
            }

            //Reload the config if required and flagged by server
            if(bConfigUpdated)
            {
                //Reload config
                Config.LoadConfig();                
            }

            return true;
        }
    }
}
