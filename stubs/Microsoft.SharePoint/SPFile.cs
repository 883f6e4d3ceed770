// Stand-in for SharePoint's folders and documents (SPFolder, SPFile, SPFileCollection,
// SPFileVersion): a document at server-relative URL P of the web application on port N is the
// file <documents>/N/P on disk (FarmFile.cs).
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        internal readonly SPWeb Web;
        internal readonly string Path;

        internal SPFolder(SPWeb web, string path)
        {
            Web = web;
            Path = path;
        }

        /// <summary>Web-relative URL ("" for the web's own folder).</summary>
        public string Url
        {
            get { return FarmFile.Relative(Web.ServerRelativeUrl, Path); }
        }

        /// <summary>A folder exists when it is on disk, or is a list's root folder.</summary>
        public bool Exists
        {
            get
            {
                XElement list = FarmFile.ListAt(Web.Site.X, Path);
                return Directory.Exists(Dir) || (list != null && FarmFile.ListRoot(list).Equals(Path, System.StringComparison.OrdinalIgnoreCase));
            }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this); }
        }

        internal string Dir
        {
            get { return Web.Site.Farm.DiskPath(Web.Site.WebApp, Path); }
        }
    }

    public class SPFileCollection : SPBaseCollection<SPFile>
    {
        private readonly SPFolder _folder;

        internal SPFileCollection(SPFolder folder)
            : base(Directory.Exists(folder.Dir)
                       ? Directory.GetFiles(folder.Dir).Select(System.IO.Path.GetFileName).Where(n => !n.StartsWith(".")).OrderBy(n => n, System.StringComparer.Ordinal)
                                  .Select(n => new SPFile(folder.Web, FarmFile.Join(folder.Path, n)))
                       : Enumerable.Empty<SPFile>())
        {
            _folder = folder;
        }

        /// <summary>Writes a document into the folder; an existing one is replaced only with overwrite.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            if (!_folder.Exists)
            {
                throw new DirectoryNotFoundException("No folder " + _folder.Path + " in " + _folder.Web.Url + ".");
            }
            Directory.CreateDirectory(_folder.Dir);
            var added = new SPFile(_folder.Web, FarmFile.Join(_folder.Path, urlOfFile));
            using (var stream = new FileStream(added.DiskPath, overwrite ? FileMode.Create : FileMode.CreateNew))
            {
                stream.Write(file, 0, file.Length);
            }
            return added;
        }
    }

    public class SPFile
    {
        private readonly SPWeb _web;
        private readonly string _path;

        internal SPFile(SPWeb web, string path)
        {
            _web = web;
            _path = path;
        }

        public string Name
        {
            get { return _path.Substring(_path.LastIndexOf('/') + 1); }
        }

        /// <summary>Web-relative URL.</summary>
        public string Url
        {
            get { return FarmFile.Relative(_web.ServerRelativeUrl, _path); }
        }

        internal string DiskPath
        {
            get { return _web.Site.Farm.DiskPath(_web.Site.WebApp, _path); }
        }

        public byte[] OpenBinary()
        {
            return File.ReadAllBytes(DiskPath);
        }

        public void SaveBinary(byte[] file)
        {
            File.WriteAllBytes(DiskPath, file);
        }

        /// <summary>Copies the document to a URL (absolute, server-relative or web-relative) in an existing folder.</summary>
        public void CopyTo(string strNewUrl, bool bOverwrite)
        {
            string target = _web.Locate(strNewUrl);
            var folder = new SPFolder(_web, FarmFile.Norm(target.Substring(0, target.LastIndexOf('/'))));
            if (!folder.Exists)
            {
                throw new DirectoryNotFoundException("No folder for " + strNewUrl + ".");
            }
            Directory.CreateDirectory(folder.Dir);
            File.Copy(DiskPath, new SPFile(_web, target).DiskPath, bOverwrite);
        }

        public override string ToString()
        {
            return Url;
        }
    }

    /// <summary>An earlier version of a document, kept as a file on disk.</summary>
    public class SPFileVersion
    {
        private readonly string _diskPath;

        internal SPFileVersion(string url, string diskPath)
        {
            Url = url;
            _diskPath = diskPath;
        }

        public string Url { get; private set; }

        public byte[] OpenBinary()
        {
            return File.ReadAllBytes(_diskPath);
        }
    }
}
