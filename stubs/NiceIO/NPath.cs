// Stand-in for NiceIO's NPath, which the package registry doesn't serve: only the members
// this code calls, over System.IO.
using System;
using System.IO;

namespace NiceIO
{
    class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = path;
        }

        public static implicit operator NPath(string path) => new NPath(path);

        public override string ToString() => m_Path;

        public string ReadAllText() => File.ReadAllText(m_Path);

        public void WriteAllText(string contents) => File.WriteAllText(m_Path, contents);

        // The full path, with a link at its end followed to the file it points at.
        public NPath ResolveWithFileSystem()
        {
            var info = new FileInfo(Path.GetFullPath(m_Path));
            return (info.ResolveLinkTarget(true) ?? info).FullName;
        }

        public DateTime GetLastWriteTimeUtc() => File.GetLastWriteTimeUtc(m_Path);
    }
}
