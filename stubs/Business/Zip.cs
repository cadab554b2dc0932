// Stand-in for the licensed Chilkat zip component (no registry serves it). Its licence check
// always refuses, so nothing past UnlockComponent runs; the other members only record the call.
namespace Chilkat
{
    public class Zip
    {
        public string LastErrorText { get; private set; } = "";
        public bool PasswordProtect { get; set; }

        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "The zip component is not licensed on this machine.";
            return false;
        }

        public bool NewZip(string path)
        {
            LastErrorText = "The zip component is not unlocked.";
            return false;
        }

        public void SetPassword(string password)
        {
        }

        public bool AppendFiles(string pattern, bool recurse)
        {
            LastErrorText = "The zip component is not unlocked.";
            return false;
        }

        public bool WriteZipAndClose()
        {
            LastErrorText = "The zip component is not unlocked.";
            return false;
        }
    }
}
