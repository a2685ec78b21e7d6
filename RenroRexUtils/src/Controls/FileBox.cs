using System;
using System.Collections.Specialized;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Configuration;
using System.Web;

namespace RenroRex.Utils.Controls
{
	/// <summary>
	/// A Custom file upload Control
	/// </summary>
	public class FileBox : Control, INamingContainer, IPostBackDataHandler
	{
		private TextBox invisivel;

		private FileUpload upload;

		private string virtualDir = ConfigurationManager.AppSettings["VirtualDir"] + "";

		// Extensions that the web server runs as code when a file in the files folder is requested.
		private static readonly string[] serverExtensions = { ".aspx", ".asmx", ".ashx", ".svc", ".rem", ".soap", ".cshtml", ".vbhtml", ".asp", ".shtml", ".php" };

		/// <summary>
		/// Dir onde estao os ficheiros.
		/// </summary>
		private string FileDirectory
		{
			get {
				string VDir=System.Web.HttpContext.Current.Server.MapPath(ConfigurationManager.AppSettings["VirtualDir"] + "");

				string SiteId = System.Web.HttpContext.Current.Session["RALLERO_SiteId"] + "";

				if (VDir.LastIndexOf("\\") == VDir.Length-1)
					VDir = VDir.Substring(0,VDir.Length-1);

				string st = VDir;
				st += "\\files\\";

				// filtrado por IDSite
				if ( JoinBySite && System.Web.HttpContext.Current.Session["RALLERO_SiteId"] != null )
					st = st + SiteId + "\\";

				st = st + Directory + "\\";

				return st;
			}
		}

		/// <summary>
		/// Devolve as configuraes do controlador
		/// </summary>
		public bool Mandatory
		{
			get {
				if (ViewState[ID + "_Mandatory"] != null)
					return Boolean.Parse (ViewState[ID + "_Mandatory"].ToString());
				else
					return false;
			}
			set
			{
				ViewState[ID + "_Mandatory"] = value;
			}
		}

		// erro do ficheiro
		public string errorMessage = "O Campo de ficheiro é obrigatório!";

		/// <summary>
		/// Tipo do conteudo do ficheiro
		/// </summary>
		public string ContentType
		{
			get
			{
				return ViewState[ID + "_ContentType"] + "";
			}
		}

		/// <summary>
		/// This property returns the current file's complete download path.
		/// </summary>
		public string DownloadDirectory
		{
			get
			{
				string st = "";
                st = ConfigurationManager.AppSettings["VirtualDir"];
                st = st + "files/";
				//append IDSite to folder name

				string SiteId = System.Web.HttpContext.Current.Session["RALLERO_SiteId"] + "";
				if ( JoinBySite && System.Web.HttpContext.Current.Session["RALLERO_SiteId"] != null )
					st = st + SiteId + "/";

				st = st + Directory ;

				return	st;
			}
		}

		/// <summary>
		/// This property gets or sets a value indicating whether the control will be in read-only mode or not.
		/// </summary>
		public bool ReadOnly
		{
			get
			{
				if (ViewState[ID + "_ReadOnly"] != null)
					return Boolean.Parse (ViewState[ID + "_ReadOnly"].ToString());
				else
					return false;
			}
			set
			{
				ViewState[ID + "_ReadOnly"] = value;
			}
		}

		/// <summary>
		/// This property gets or sets a value indicating whether the control will have a preview of picture files or not.
		/// </summary>
		public bool Preview
		{
			get
			{
				if (ViewState[ID + "_Preview"] != null)
					return Boolean.Parse (ViewState[ID + "_Preview"].ToString());
				else
					return false;
			}
			set
			{
				ViewState[ID + "_Preview"] = value;
			}
		}

		/// <summary>
		/// Gets the Original file's name of supplied file. This value is set when the file has already been saved.
		/// If the file hasn't been saved it returns the filename of the supplied file.
		/// </summary>
		public string OldFilename
		{
            get
            {
                if (Saved)
                {
                    if (ViewState[ID + "_OldFilename"] != null)
                        return ViewState[ID + "_OldFilename"].ToString ();
                    else
                        return "";
                }
                else
                    return SelectedValue;
            }
		}

		///<summary> 
		/// This property gets or sets a value indicating whether the file has been already saved or not.
		///</summary>
		private bool Saved
		{
			get
			{
				if (ViewState[ID + "_Saved"] != null)
					return Boolean.Parse (ViewState[ID + "_Saved"].ToString());
				else
					return false;
			}
			set
			{
				ViewState[ID + "_Saved"] = value;
			}
		}

		/// <summary>
		/// This property should be used when the filebox belongs to an MU (Multisite system) and it is necessary to filter files by IDSite. In this case will appear a folder that corresponds to the IDsite.
		/// </summary>
		public bool JoinBySite
		{
			get {
				if (ViewState[ID + "_JoinBySite"] != null)
					return Boolean.Parse(ViewState[ID + "_JoinBySite"].ToString());
				else
					return false;
			}
			set	{
				ViewState[ID + "_JoinBySite"] = value;
			}
		}

		/// <summary>
		/// This property gets or sets the directory, below the files folder, where the files are stored. The directory will always end with a "/" character.
		/// </summary>
		public string Directory
		{
			get
			{
				if (ViewState[ID + "_Directory"] != null)
				{
					return ViewState[ID + "_Directory"].ToString();
				}
				else
					return string.Empty;
			}
			set
			{
				if (value.LastIndexOf("/") == value.Length-1)
					ViewState[ID + "_Directory"] = value;
				else
					ViewState[ID + "_Directory"] = value + "/";
			}
		}

		/// <summary>
		/// Get's the actual filename of the selected file.
		/// </summary>
		public string SelectedValue
		{
			get
			{
				if (Context.Request.Params[ID.ToString ()] != null && !Saved)
				{
					ViewState[ID] = Context.Request.Params[ID.ToString ()];
					return Context.Request.Params[ID.ToString ()];
				}
				else
				{
					if (ViewState[ID] != null)
						return ViewState[ID].ToString ();
					else
						return string.Empty;
				}
			}
			set
			{
				ViewState[ID] = value;
				if (!Saved)
					ViewState[ID + "_OldFilename"] = value;
				if (value.Length > 0)
				{
					try
					{
						FileInfo fi = new FileInfo(FileDirectory + value);
						ViewState[ID + "_filesize"] = (int)fi.Length;
					}
					catch
					{
						ViewState[ID + "_filesize"] = "0";
					}
				}
			}
		}

		/// <summary>
		/// Returns the file's size.
		/// </summary>
		public int Size
		{
			get
			{
				if (ViewState[ID + "_filesize"] != null)
					return int.Parse (ViewState[ID + "_filesize"] + "");
				else
					return -1;
			}
		}

		/// <summary>
		/// Post data changed
		/// </summary>
		public void RaisePostDataChangedEvent()
		{}


		/// <summary>
		/// Load Post
		/// </summary>
		/// <param name="postDataKey"></param>
		/// <param name="postCollection"></param>
		/// <returns></returns>
		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			return false;
		}

		/// <summary>
		/// Create FileUploadControls
		/// </summary>
		protected override void CreateChildControls()
		{
			if (!ReadOnly)
			{
				//invisivel								

				invisivel		= new TextBox();
				invisivel.Style["display"] = "none";
				invisivel.Text	= ID;
				invisivel.ID	= "upload_hidden";

				upload			= new FileUpload();
				upload.ID		= "upload";

				if (SelectedValue.Length > 0)
					Controls.Add(new LiteralControl(Download()));

				Controls.Add(new LiteralControl("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\">\n"));
				Controls.Add(new LiteralControl("\t<tr>\n\t\t<td valign=\"middle\"\">"));
				//invisivel
				Controls.Add(invisivel);

				Controls.Add(upload);
				Controls.Add(new LiteralControl("</td><td valign=\"middle\">"));
				//Hidden Field
				Controls.Add(new LiteralControl("<input type=\"hidden\" id=\"" + ID + "\" name=\"" + ID + "\" value=\"" + HttpUtility.HtmlAttributeEncode(SelectedValue) +"\">"));

				if (SelectedValue != "")
					Controls.Add(new LiteralControl("&nbsp;<a href=\"javascript:RenroRexDocumentClean('" + ID + "')\"><img src=\"" + virtualDir + "images/backoffice/del.gif\" alt=\"Limpar Documento\" border=\"0\"></a>"));

				Controls.Add(new LiteralControl("</td></tr></table>"));
			}
			else
			{
				if (SelectedValue.Length > 0)
					Controls.Add(new LiteralControl(Download()));
				else
					Controls.Add(new LiteralControl("&nbsp;"));
			}
		}

		/// <summary>
		/// Parent method. Do not call!
		/// </summary>
		private string Download()
		{
			string ImageSource = "";

			switch(Path.GetExtension(SelectedValue).ToLower())
			{
				case ".jpg":
				case ".gif":
				case ".jpeg":
				case ".png":
				case ".bmp":
				case ".tiff":
					ImageSource = @"image.gif";
					break;
				case ".doc":
					ImageSource = @"doc.gif";
					break;
				case ".xls":
					ImageSource = @"xls.gif";
					break;
				case ".ppt":
					ImageSource = @"ppt.gif";
					break;
				case ".zip":
				case ".rar":
					ImageSource = @"zip.gif";
					break;
				case ".pdf":
					ImageSource = @"pdf.gif";
					break;
				default:
					ImageSource = @"unknown.gif";
					break;
			}

			string ControlDesign = "";

			string file = "";

			file = DownloadDirectory + HttpUtility.HtmlAttributeEncode(SelectedValue);

			if (Preview) //preview is allowed
			{
				int altura = 100; //100
				int largura = 100; //100
				
				if (System.IO.File.Exists(HttpContext.Current.Server.MapPath(file.Replace(".","_THUMBNAIL."))))
					ControlDesign = "<span id=\"" + ID + "_download\"><a href=\"" + file + "\" target=\"_blank\"><img class=\"clsThumbnail\" src=\"" + file.Replace(".","_THUMBNAIL.") + "\" alt=\"Download\" border=\"0\" align=\"absmiddle\"></a><br><a href=\"" + file + "\" target=\"_blank\">Prever/Download</a></span>";
				else
					ControlDesign = "<span id=\"" + ID + "_download\"><a href=\"" + file + "\" target=\"_blank\"><img class=\"clsThumbnail\" src=\"" + file + "\" width=\"" + altura + "px\" height=\"" + largura + "px\" alt=\"Download\" border=\"0\" align=\"absmiddle\"></a><br><a href=\"" + file + "\" target=\"_blank\">Prever/Download</a></span>";

			}
			else
				ControlDesign = "<span id=\"" + ID + "_download\"><a href=\"" + file + "\" target=\"_blank\"><img src=\"" + virtualDir + "images/backoffice/" + ImageSource + "\" alt=\"Download\" border=\"0\" align=\"absmiddle\"></a> <a href=\"" + file + "\" target=\"_blank\">Prever/Download</a></span>";

			return ControlDesign;
		}

		/// <summary>
		/// This property returns the name of the uploaded file, without its path.
		/// </summary>
		public string nomeOriginal
		{
			get
			{
				return upload.PostedFile.FileName.Substring(upload.PostedFile.FileName.LastIndexOf("\\")+1, upload.PostedFile.FileName.Length - upload.PostedFile.FileName.LastIndexOf("\\")-1);
			}
		}

		/// <summary>
		/// Generates a file name from the current date and time and the given extension.
		/// </summary>
		public static string geraNomeFicheiro(string extension)
		{
			System.Random rnd = new Random(DateTime.Now.Millisecond);
			return  DateTime.Now.Year.ToString("0000") + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00") + DateTime.Now.Millisecond.ToString("00") + rnd.Next(999).ToString("000") + extension;
		}

		/// <summary>
		/// This method is used to save the uploaded file, to the generated filename, in the files folder. You can specify the directory by using the Directory property.
		/// </summary>
		public string Save()
		{
			string RootDirectory = System.Web.HttpContext.Current.Server.MapPath(ConfigurationManager.AppSettings["VirtualDir"].ToString());

			string Site	= System.Web.HttpContext.Current.Session["RALLERO_SiteId"] + "";

			if (RootDirectory.LastIndexOf("\\") == RootDirectory.Length-1)
				RootDirectory = RootDirectory.Substring(0,RootDirectory.Length-1);

			string st = RootDirectory;

			Saved = true;

			try
			{
				//Eliminate file
				if (SelectedValue == "" && upload.PostedFile.ContentLength == 0)
				{
					if (IsInsideFolder(FileDirectory, OldFilename))
						System.IO.File.Delete(FileDirectory + OldFilename);
					return "";
				}

				if (upload.PostedFile != null)
				{
					if (upload.PostedFile.ContentLength > 0)
					{
						if (Array.IndexOf(serverExtensions, Path.GetExtension(upload.PostedFile.FileName).ToLower()) > -1)
							throw new InvalidOperationException("Ficheiro recusado, o servidor executa a extensão: " + upload.PostedFile.FileName);

						ViewState[ID + "_filesize"] = upload.PostedFile.ContentLength;

						if (!System.IO.Directory.Exists(RootDirectory + "\\files"))						
							System.IO.Directory.CreateDirectory(RootDirectory + "\\files");

						st += "\\files\\";
						//Criar pasta para o site
						if ( JoinBySite && System.Web.HttpContext.Current.Session["RALLERO_SiteId"] != null )
						{
							if (!System.IO.Directory.Exists(st + Site))
								System.IO.Directory.CreateDirectory(st + Site);

							st = st + Site + "\\";
						}


						st += Directory;

						if (!System.IO.Directory.Exists(st))
							System.IO.Directory.CreateDirectory(st);						
						

						//delete old files
						if (IsInsideFolder(st, SelectedValue) && System.IO.File.Exists(st + SelectedValue))
						{
							System.IO.File.Delete(st + SelectedValue);							
						}


						string extension = Path.GetExtension(upload.PostedFile.FileName);
						string filename  = FileBox.geraNomeFicheiro(extension);
						
						while (System.IO.File.Exists(FileDirectory + filename)) 
							filename = FileBox.geraNomeFicheiro(extension);
						


						upload.PostedFile.SaveAs(FileDirectory + filename);

						ViewState[ID + "_ContentType"] = upload.PostedFile.ContentType;

						SelectedValue = filename;

						//create thumbnail for images
						switch (extension.ToLower())
						{
							case ".jpg":
							case ".gif":
							case ".jpeg":
							case ".png":
							case ".bmp":
								FileBox.Save(FileDirectory + filename, 100, 100, FileDirectory + filename.Replace (".", "_THUMBNAIL."));
								break;
						}

						return filename;

					}
					else
						return SelectedValue;
				}
				else
					return "";
			}
			catch(Exception ex)
			{
				Event.LogException(ex);
				return SelectedValue;
				
			}

		}

		/// <summary>
		/// This method is used to delete the actual stored file from the Repository.
		/// </summary>
		public bool Delete()
		{
			bool returned = true;

			try
			{
				if (IsInsideFolder(FileDirectory, OldFilename))
					System.IO.File.Delete(FileDirectory + OldFilename);

				if (IsInsideFolder(FileDirectory, OldFilename.Replace(".", "_THUMBNAIL.")) && System.IO.File.Exists(FileDirectory + OldFilename.Replace(".", "_THUMBNAIL.")))
					System.IO.File.Delete(FileDirectory + OldFilename.Replace(".", "_THUMBNAIL."));
			}
			catch(Exception ex)
			{
				Event.LogException(ex);
				returned = false;
			}

			return returned;
		}

		/// <summary>
		/// Saves a reduced copy of an image as a JPEG file. Images smaller than the given size are copied unchanged.
		/// </summary>
		/// <param name="localizacaoOriginal">The original image file.</param>
		/// <param name="altura">The maximum height.</param>
		/// <param name="comprimento">The maximum width.</param>
		/// <param name="localizacaoDestino">The destination file.</param>
		public static void Save(string localizacaoOriginal, double altura, double comprimento, string localizacaoDestino)
		{

			//Remove "/" if exists (Windows); elsewhere "\" becomes "/", as GDI+ opens both paths itself
			localizacaoDestino = Path.DirectorySeparatorChar == '\\' ? localizacaoDestino.Replace("/", "") : localizacaoDestino.Replace('\\', '/');
			localizacaoOriginal = localizacaoOriginal.Replace('\\', Path.DirectorySeparatorChar);

			

			string sitekey = System.Web.HttpContext.Current.Session["RALLERO_SiteId"] + "";

			using (Bitmap imagem = System.Drawing.Image.FromFile(localizacaoOriginal, true) as Bitmap)
			{
				//no resize
				if (imagem.Width < comprimento && imagem.Height < altura)
				{
					System.IO.File.Copy(localizacaoOriginal, localizacaoDestino, true);
					return;
				}

				double altura_original = imagem.Height;
				double largura_original = imagem.Width;

				double nova_altura;
				double nova_largura;
				File.restringirTamanhoImagem(altura_original, largura_original, altura, comprimento, out nova_altura, out nova_largura);

				Bitmap imagemPeq = new Bitmap(int.Parse(System.Math.Truncate(nova_largura).ToString()), int.Parse(System.Math.Truncate(nova_altura).ToString()));

				System.Drawing.Graphics gImagem = System.Drawing.Graphics.FromImage(imagemPeq);

				try
				{
					gImagem.Clear(System.Drawing.Color.Black);

					gImagem.SmoothingMode = SmoothingMode.HighQuality;
					gImagem.DrawImage(imagem, new RectangleF(new PointF(0f, 0f), new SizeF((float)nova_largura, (float)nova_altura)));
					gImagem.Save();

				}
				finally
				{
					if (gImagem != null)
						gImagem.Dispose();
				}

				//gravar a imagem
				imagemPeq.Save(localizacaoDestino, System.Drawing.Imaging.ImageFormat.Jpeg);
				imagemPeq.Dispose();

			} //using
		}


		/// <summary>
		/// Tells whether the given file name resolves to a location inside the given folder.
		/// </summary>
		private static bool IsInsideFolder(string folder, string name)
		{
			string basePath = Path.GetFullPath(folder);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				basePath += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(folder + name);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
		}


		//called on DataBinding

		protected override void OnDataBinding(System.EventArgs e)
		{
			Controls.Clear();

			base.OnDataBinding(e);

			ClearChildControlState();
			TrackViewState();

			CreateChildControls();
			ChildControlsCreated = true;
		}
	}
}
