using System.Collections.Generic;

namespace BrilaVel {
    // manifest.json do servidor de atualizacao, como o FetchManifest le.
    internal class Manifest {
        public string Version;
        public string Released;
        public string BaseUrl;
        public string LauncherFile;
        public string LauncherMd5;
        public long LauncherSize;
        public List<FileEntry> Files = new List<FileEntry>();
        // titulo, data, texto
        public List<string[]> News = new List<string[]>();
    }

    internal class FileEntry {
        public string Path;
        public long Size;
        public string Md5;
    }
}
