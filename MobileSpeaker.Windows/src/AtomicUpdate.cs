/*
 * Swaps a staged file in over a target, keeps the old file as target.previous, and restores it
 * when the start callback throws or returns false, then rethrows.
 */
namespace MobileSpeaker.Windows;

public static class AtomicUpdate
{
    public static async Task ReplaceAsync(string staged, string target,
        Func<Task<bool>> startAndConfirm)
    {
        var candidate = target + "." + Guid.NewGuid().ToString("N") + ".new";
        var backup = target + ".previous";
        try
        {
            // File.Replace consumes its source, so a uniquely named copy leaves the staged file
            // untouched.
            File.Copy(staged, candidate);
            File.Replace(candidate, target, backup);
            try
            {
                if (!await startAndConfirm().ConfigureAwait(false))
                    throw new IOException("Updated application did not start.");
            }
            catch
            {
                File.Replace(backup, target, null);
                throw;
            }
        }
        finally
        {
            if (File.Exists(candidate)) File.Delete(candidate);
        }
    }
}
