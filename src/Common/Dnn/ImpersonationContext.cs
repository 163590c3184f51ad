using System;

namespace SelteRo.Common.Dnn
{
    /// <summary>
    /// Tells the code running on this thread, until it is disposed, that a user acts as another
    /// one, such as a visitor signed in by a link.
    /// </summary>
    public class ImpersonationContext : IDisposable
    {
        [ThreadStatic]
        private static ImpersonationContext current;

        public int OriginalUserId { get; private set; } = -1;

        public int ImpersonatedUserId { get; private set; } = -1;

        public static ImpersonationContext GetCurrent()
        {
            return current ?? (current = new ImpersonationContext());
        }

        public void SetImpersonatedUser(int originalUserId, int impersonatedUserId)
        {
            OriginalUserId = originalUserId;
            ImpersonatedUserId = impersonatedUserId;
        }

        public void Dispose()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}
