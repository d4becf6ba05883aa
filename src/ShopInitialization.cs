using System;

namespace ScheduleIEndgameArsenal
{
    internal static class ShopInitialization
    {
        public static void Complete(Action initializeShop,
            Action refreshPortraits,
            Action<Exception> reportPortraitFailure)
        {
            // Shop failures propagate to the caller. Portraits refresh only after the shop
            // succeeded.
            initializeShop();
            RefreshOptional(refreshPortraits,reportPortraitFailure);
        }

        // Portrait capture can fail on a particular Unity/device state, but that
        // must not turn a valid store instance into a retryable startup failure.
        public static void RefreshOptional(Action refresh,
            Action<Exception> reportFailure)
        {
            try { refresh(); }
            catch (Exception exception) { reportFailure(exception); }
        }
    }
}
