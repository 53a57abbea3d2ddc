using System.Collections;
using System.Xml;

namespace Privitix.Protocols.Obex.FTPClient {
	/// <summary>
	/// One entry of an OBEX folder listing: a file or a folder.
	/// </summary>
	public class FileFolder {
		private string name;
		private long size = -1;
		private bool isFolder;

		public FileFolder(XmlNode node) {
			isFolder = node.Name == "folder";
			XmlAttribute attribute = node.Attributes["name"];
			name = attribute != null ? attribute.Value : "";
			attribute = node.Attributes["size"];
			if(attribute != null) {
				size = long.Parse(attribute.Value);
			}
		}

		public string Name {
			get { return name; }
		}

		/// <summary>
		/// The size in bytes, or -1 where the listing gives none.
		/// </summary>
		public long Size {
			get { return size; }
		}

		public bool IsFolder {
			get { return isFolder; }
		}
	}

	/// <summary>
	/// The entries of the folder that <see cref="FileBrowser.GetPath"/> listed last.
	/// </summary>
	public class FileFolderList : CollectionBase {
		public void Add(FileFolder item) {
			List.Add(item);
		}

		public FileFolder this[int index] {
			get { return (FileFolder)List[index]; }
		}
	}
}
