/*
 * Moves a finished temporary file over its target in up to four attempts. A locked file waits 60
 * ms and retries, and a read-only target is cleared and replaced. Any other failure, or a fourth
 * IOException, is logged and thrown to the caller, leaving the .tmp file in place.
 */
namespace ZendeNo;

/// <summary>Moves a finished .tmp save over its target, retrying briefly while the target is locked.</summary>
static class SafeFile
{
    public static void Replace(string tmp, string target, string what)
    {
        for (int i = 0; i < 4; i++)
        {
            try { File.Move(tmp, target, overwrite: true); break; }
            catch (IOException) when (i < 3) { Thread.Sleep(60); }
            catch (UnauthorizedAccessException)
            {
                // Read-only target: lift the bit and put the new file in its place.
                try { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); File.Move(tmp, target); break; }
                catch (Exception e) { Log.Error(what + " save (kept in .tmp)", e); throw; }
            }
            catch (Exception e) { Log.Error(what + " save (kept in .tmp)", e); throw; }
        }
    }
}
