/*
 * Checks LinkedFilesList, which gathers the files linked to a record from public and private
 * folders named after its cote, together with a caption per file and a video link. Those folders
 * are built under a temporary root. The current directory then points at that root so the list's
 * relative lookup finds them. The finally block restores the directory and deletes the root, even
 * when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Melvinix.Tests
{
    public class LinkedFilesTests
    {
        [Fact]
        public void LinkedFilesOfARecord()
        {
            // On this machine the web site's folders are E:\inetpub\archives.example\ressources\<folder>\<cote>,
            // one folder name relative to the current directory.
            string root = Path.Combine(Path.GetTempPath(), "melvinix-linked-" + Guid.NewGuid());
            // Creates one folder whose name holds the whole Windows-style path, ending with the
            // authorization (public or private) and the cote.
            string Folder(string authorization, string cote) => Path.Combine(root, "E:\\inetpub\\archives.example\\ressources\\" + authorization + "\\" + cote);
            Directory.CreateDirectory(Folder("public", "ML00001"));
            File.WriteAllText(Path.Combine(Folder("public", "ML00001"), "Poeme.pdf"), "");
            File.WriteAllText(Path.Combine(Folder("public", "ML00001"), "couverture.jpg"), "");
            Directory.CreateDirectory(Folder("private", "ML00002"));
            File.WriteAllText(Path.Combine(Folder("private", "ML00002"), "lettre.pdf"), "");
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
            try
            {
                // The first argument is the cote as written; the second is the folder name,
                // without the space and slash.
                var files = new LinkedFilesList("ML 00001/0001", "ML00001");
                Assert.Equal("https://youtube.example/v/1", files.YouTubeLink);
                Assert.True(files.FoldersExist["public"]);
                Assert.False(files.FoldersExist["private"]);
                // Files come ordered ignoring case: ordinal order would put Poeme.pdf first, since
                // P sorts before c.
                Assert.Equal(new[] { "couverture.jpg", "Poeme.pdf" }, files.Select(f => f.name));
                Assert.True(files[0].isFileToShow);
                Assert.Equal(FileType.image, files[0].fileDispatching.fileType);
                Assert.Equal(FileType.document, files[1].fileDispatching.fileType);
                Assert.All(files, f => Assert.Equal("villes-tentaculaires", f.legende));

                var letters = new LinkedFilesList("ML 00002/0001", "ML00002");
                Assert.Equal("Une lettre", letters.Single().legende);
                Assert.Equal("private", letters.Single().authorization);
                // A file from the private folder is not shown.
                Assert.False(letters.Single().isFileToShow);
                // With no video the link is an empty string, not null.
                Assert.Equal("", letters.YouTubeLink);

                var none = new LinkedFilesList("AP 00003", "AP00003");
                Assert.Empty(none);
                // Both keys are still present when neither folder exists.
                Assert.False(none.FoldersExist["public"] || none.FoldersExist["private"]);
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(root, true);
            }
        }
    }
}
