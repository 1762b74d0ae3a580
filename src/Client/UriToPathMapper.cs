using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Kiwi.Client.Client
{
    public class UriToPathMapper
    {
        private readonly string basePath;

        public UriToPathMapper(string basePath)
        {
            this.basePath = basePath;
        }

        public string UriToPath(Uri uri)
        {
            if (uri == null)
            {
                // A null URI yields a null path rather than an exception.
                return null;
            }

            var components = new List<string>();
            components.Add(UriToPathMapperHelper.Escape(uri.Host));
            components.Add(uri.Port.ToString());
            // Empty segments are dropped, so repeated or trailing slashes add no empty parts; the
            // query and fragment are not used.
            components.AddRange(uri.AbsolutePath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(li => li.Escape()));
            // A trailing slash maps to a file named "index", so a directory-style URI still ends
            // in a file name.
            if (uri.AbsolutePath.EndsWith(@"/"))
            {
                components.Add("index");
            }
            var path = String.Join(Path.DirectorySeparatorChar.ToString(), components);
            return Path.Combine(basePath, path);
        }
    }

    public static class UriToPathMapperHelper
    {
        public static string Escape(this string s)
        {
            // Unescaping comes first so that encoded characters are also caught: "a%2Fb" becomes
            // "a/b", and then "a^b", because '/' is not allowed in file names.
            var result = Uri.UnescapeDataString(s);
            Path.GetInvalidFileNameChars().ToList().ForEach(li => result = result.Replace(li, '^'));
            return result;
        }
    }
}
