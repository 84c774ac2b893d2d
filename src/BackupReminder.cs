/*
 * Keeps the next backup reminder time as UTC ticks on the settings object. Initialize seeds it,
 * IsDue tests it, and Advance moves it five days past the given time.
 */
using System;

static class BackupReminder
{
    internal const int IntervalDays = 5;

    internal static void Initialize(Settings settings, DateTime utcNow)
    {
        // A missing or non-positive stamp, or one beyond DateTime range, restarts the schedule
        // from now.
        if (settings.NextBackupReminderUtcTicks <= 0 || settings.NextBackupReminderUtcTicks > DateTime.MaxValue.Ticks)
            Advance(settings, utcNow);
    }

    internal static bool IsDue(Settings settings, DateTime utcNow)
    {
        return settings.NextBackupReminderUtcTicks > 0 && utcNow.Ticks >= settings.NextBackupReminderUtcTicks;
    }

    internal static void Advance(Settings settings, DateTime utcNow)
    {
        settings.NextBackupReminderUtcTicks = utcNow.AddDays(IntervalDays).Ticks;
    }
}
