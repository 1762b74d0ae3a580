/*
 * Reports no missing critical dependencies: CriticalMissing is false, and the getter returns true.
 */
using System.IO.Pipes;
using System.Windows;


namespace Kiwi.Client.Client
{
	public class DependencyManager
	{
		public static  bool CriticalMissing => false;
		public static bool GetCriticalDependencies()
		{
			return true;
		}
	}
}
