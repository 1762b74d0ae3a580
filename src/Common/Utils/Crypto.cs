using System;

namespace Kiwi.Client.Common.Utils
{
    public static class Crypto
    {
        public static void DecryptFile(string sourcePath, string destinationPath, string key)
        {
            throw new NotImplementedException("Issue 10: media");
        }
    }
}
