using System;

namespace Kiwi.Client.Common.Utils
{
    public static class Defensive
    {
        /// <summary>
        /// Runs the action and swallows whatever it throws: for clean-up steps that may fail.
        /// </summary>
        public static void Try(Action action)
        {
            try
            {
                action();
            }
            catch
            {
                // zamerne ignorovano
            }
        }
    }
}
