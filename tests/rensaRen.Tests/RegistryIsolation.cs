using System;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rensaRen.Tests
{
    /// <summary>
    /// Clears the program's registry roots (Mono keeps an emulated registry per user) before and after a test.
    /// </summary>
    public abstract class RegistryIsolation : IDisposable
    {
        protected RegistryIsolation() => Clear();

        public void Dispose() => Clear();

        private static void Clear()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\LanleTro", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ModPlus", false);
        }
    }
}
