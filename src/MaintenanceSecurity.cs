using System;

namespace PrilaVia
{
    internal static class MaintenanceSecurity
    {
        // Changes to services, registry and machine-wide folders need an elevated token.
        internal static void RequireAdministrator()
        {
            if (!UnifiedProgram.IsAdmin())
                throw new UnauthorizedAccessException("این عملیات به دسترسی مدیر سیستم (Administrator) نیاز دارد؛ ابزار را با «Run as administrator» اجرا کنید.");
        }
    }
}
