using System.Collections;
using System.Xml;

namespace Privitix.Protocols.Obex.OBEXService
{
	/// <summary>
	/// A file or folder that a client names: its name, and its path on the server.
	/// </summary>
	public class ObexFolderItem
	{
		private string name;
		private string path;

		public ObexFolderItem(string name, string path)
		{
			this.name = name;
			this.path = path;
		}

		public string Name
		{
			get { return name; }
		}

		public string Path
		{
			get { return path; }
		}
	}

	public class ObexFile : ObexFolderItem
	{
		private long size;

		public ObexFile(string name, string path) : base(name, path)
		{
		}

		/// <summary>
		/// The size in bytes, as the client announced it for a put, or as a get's handler sets it.
		/// </summary>
		public long Size
		{
			get { return size; }
			set { size = value; }
		}
	}

	public class ObexFolder : ObexFolderItem
	{
		private ObexFolder parrentFolder;

		public ObexFolder(string name, string path) : base(name, path)
		{
		}

		/// <summary>
		/// The path less its last part: where this folder stands.
		/// </summary>
		public string ShortPath
		{
			get
			{
				int cut = Path.LastIndexOfAny(new char[] { '/', '\\' });
				return cut < 0 ? "" : Path.Substring(0, cut);
			}
		}

		/// <summary>
		/// The folder that holds this one, or null for the root.
		/// </summary>
		public ObexFolder ParrentFolder
		{
			get { return parrentFolder; }
			set { parrentFolder = value; }
		}
	}

	/// <summary>
	/// The entries that a listing handler adds, sent to the client as an OBEX folder listing.
	/// </summary>
	public class ObexFolderContent
	{
		private ArrayList items = new ArrayList();

		/// <summary>
		/// Adds an entry: an <see cref="ObexFolder"/> is listed as a folder, anything else as a file.
		/// </summary>
		public void Add(ObexFolderItem item)
		{
			items.Add(item);
		}

		public XmlDocument ToXml()
		{
			XmlDocument document = new XmlDocument();
			document.AppendChild(document.CreateXmlDeclaration("1.0", null, null));
			XmlElement listing = document.CreateElement("folder-listing");
			listing.SetAttribute("version", "1.0");
			document.AppendChild(listing);
			foreach (ObexFolderItem item in items)
			{
				XmlElement entry = document.CreateElement(item is ObexFolder ? "folder" : "file");
				entry.SetAttribute("name", item.Name);
				if (item is ObexFile)
				{
					entry.SetAttribute("size", ((ObexFile)item).Size.ToString());
				}
				listing.AppendChild(entry);
			}
			return document;
		}
	}
}
