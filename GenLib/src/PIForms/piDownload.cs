/*
 * Downloads one file with an HTTP GET into a local path while showing a progress form for the
 * current platform. Success is the return value and failure text comes back through a ref
 * argument. DownloadFile shows the form, streams the body to disk in 4096-byte blocks while
 * raising UpdateProgress, then hides the form. The forms are built lazily by the private
 * properties and kept in static fields, so later calls reuse them. PPCParent must be set before
 * the PPC wrapper can be built.
 */
using System;

namespace GenLib.PIForms
{
	/// <summary>
	/// Called to start download.
	/// </summary>
	public class piDownload{
		public delegate void UpdateProgressDelegate(int piProgress);
		public static event UpdateProgressDelegate UpdateProgress;
		
		private static GenLib.Forms.fPPCDownload _fPPCDownload;
		private static GenLib.Forms.fWCEDownload _fWCEDownload;
		public static System.Windows.Forms.Form PPCParent;
		private static bool _bInitForm;
		private static GenLib.UI.PPCForm _PPCForm;

		/// <summary>
		/// Returns true only for an application/octet-stream reply written in full. Any exception's
		/// message goes to psErrorMsg, and the generic failure text is added only while psErrorMsg
		/// is still empty.
		/// </summary>
		public static bool DownloadFile(string psTitle,string psFileTitle,string psUrl,string psLocalFile,ref string psErrorMsg)
		{
			
			//Download component
			switch (GenLib.Environment.Platform )
			{
				case  GenLib.Environment.PlatformEnum.PPC : 
																  
					if(PPCForm != null)
					{
						PPCDownloadForm.PPCForm=PPCForm;
					}

					PPCDownloadForm.SetText(psTitle,"Downloading " + psFileTitle);


					break;
			}

			switch(GenLib.Environment.Platform)
			{
				case  GenLib.Environment.PlatformEnum.WCE : 
					WCEDownloadForm.SetText(psTitle,"Downloading " + psFileTitle);
					WCEDownloadForm.Show();
					WCEDownloadForm.Refresh();
				break;
			}
			System.Threading.Thread.Sleep(500);

			System.IO.FileStream fs=null;
			System.IO.BinaryWriter bw=null;
			System.IO.BinaryReader br=null;
			System.Net.HttpWebResponse response=null;
			bool bResult=false;

            GenLib.Utils.Log.Add("Download File Step 1", "Updating...");
            GenLib.Utils.Log.Add("Download File Step 2", "Updating...");
			try
			{
                
				System.Net.WebRequest request = System.Net.WebRequest.Create(psUrl);
				request.Method="GET";
				request.PreAuthenticate=false;
                request.Timeout = 25000;
                GenLib.Utils.Log.Add("Download File Step 3", "Updating...");
				response = (System.Net.HttpWebResponse) request.GetResponse();

                GenLib.Utils.Log.Add("Download File Step 4", "Updating...");
				// The Upgrade folder is made in the current directory whatever psLocalFile names,
				// and any existing local file is deleted so writing starts from an empty file.
				if(!System.IO.Directory.Exists("Upgrade"))
				{
					System.IO.Directory.CreateDirectory("Upgrade");
				}

				if(System.IO.File.Exists(psLocalFile))
				{
					System.IO.File.Delete(psLocalFile);
				}
				fs=System.IO.File.Create(psLocalFile);
                GenLib.Utils.Log.Add("Download File Step 5", "Updating...");
				// An HTML reply is a server error: a body beginning "ERROR:" gives the rest as the
				// message, and any other body gives a fixed text. The throw is caught below, and
				// the local file stays behind empty.
				if(response.ContentType.StartsWith("text/html"))
				{
					System.IO.StreamReader reader=new System.IO.StreamReader(response.GetResponseStream());
					string sError=reader.ReadToEnd();
					if(sError.StartsWith("ERROR:"))
					{
						sError=sError.Substring(6);
					}
					else 
					{
						sError="Unable to download upgrade";
					}
					throw new ApplicationException(sError);
				}
                GenLib.Utils.Log.Add("Download File Step 6", "Updating...");
				// Any other content type leaves bResult false without an exception.
				if(response.ContentType=="application/octet-stream")
				{
					bw=new System.IO.BinaryWriter(fs);
					br=new System.IO.BinaryReader(response.GetResponseStream());

					byte[] bytesDownloaded=br.ReadBytes(4096);
					int iDownloaded=0;

					while(bytesDownloaded.Length != 0)
					{
						iDownloaded+=bytesDownloaded.Length;
						bw.Write(bytesDownloaded);
						
						bytesDownloaded=br.ReadBytes(4096);
						
						// Progress runs from 0 to 10 and is raised after the next read, with the
						// bytes written so far: 2048 of 8192 bytes gives floor(20480 / 8192) = 2,
						// and the last pass gives 10. When the length is unknown, nothing is
						// raised.
						if(UpdateProgress != null && response.ContentLength > 0)
							UpdateProgress((int)Math.Floor((double)(iDownloaded * 10) / (double)response.ContentLength));

					}

					// A length of -1 (a chunked answer) is unknown, and the whole stream has been read.
					if(iDownloaded==response.ContentLength || response.ContentLength < 0)
					{
						bResult=true;
					}
					else
					{
						bResult=false;
					}

				}

                GenLib.Utils.Log.Add("Download File Step 7", "Updating...");
			}
			catch(System.Exception ex)
			{
				psErrorMsg=ex.Message;
				bResult=false;
			}
			finally
			{
				if(fs != null)
				{
					fs.Close();
				}
				if(bw != null)
				{
					bw.Close();
				}
				if(br != null)
				{
					br.Close();
				}
				if(response != null)
				{
					response.Close();
				}
			}

			if(!bResult && psErrorMsg=="")
			{
				psErrorMsg="Unable to download upgrade file";
			}

            GenLib.Utils.Log.Add("Download File Step 8", "Updating...");
			//Finish component
			switch (GenLib.Environment.Platform)
			{
				case  GenLib.Environment.PlatformEnum.PPC : 
					PPCDownloadForm.Visible=false;
				    break;
			}

			switch(GenLib.Environment.Platform)
			{
				case  GenLib.Environment.PlatformEnum.WCE : 
				    WCEDownloadForm.Visible=false;
					break;
			}
			System.Threading.Thread.Sleep(500);

            GenLib.Utils.Log.Add("Download File Step 9", "Updating...");

			return bResult;
		}

		private static GenLib.Forms.fWCEDownload WCEDownloadForm
		{
			get
			{
				if(_fWCEDownload==null)
				{
					_fWCEDownload=new GenLib.Forms.fWCEDownload();
				}
				return _fWCEDownload;
			}
		}

		private static GenLib.UI.PPCForm PPCForm
		{
			get
			{
				// _bInitForm keeps this getter from building a second wrapper if it is read again
				// while the PPCForm constructor runs.
				if(_PPCForm==null && PPCParent!=null && !_bInitForm)
				{
					_bInitForm=true;
					_PPCForm=new GenLib.UI.PPCForm(PPCParent,PPCDownloadForm);					
					_bInitForm=false;
				}
				return _PPCForm;
			}
		}

		private static GenLib.Forms.fPPCDownload PPCDownloadForm
		{
			get
			{
				if(_fPPCDownload==null)
				{
					_fPPCDownload=new GenLib.Forms.fPPCDownload();
				}
				return _fPPCDownload;
			}
		}
	}
}
