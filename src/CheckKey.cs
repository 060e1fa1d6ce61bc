/*
 * Validates a key through a native KeyValidator.dll export and slows down repeated failures by
 * blocking the calling thread. Check stores the last outcome in Pass and counts consecutive
 * failures. From the third failure on, it waits until ten seconds have passed since the previous
 * failed check.
 */
using System;

namespace Connection
{
    public class CheckKey
    {

        /// <summary>
        /// Counts consecutive failed validations and is reset only by a success, so each failure
        /// after the third stays throttled.
        /// </summary>
        private static int FailTry = 0;
        /// <summary>
        /// Time of the last failed check; successes and exceptions leave it unchanged.
        /// </summary>
        private static DateTime LastCheckKeyTIme = new DateTime(0);
        [System.Runtime.InteropServices.DllImport("KeyValidator.dll", EntryPoint = "Validate")]
        private static extern bool Validate_x86(string key);
        [System.Runtime.InteropServices.DllImport("KeyValidator.dll", EntryPoint = "Validate")]
        private static extern bool Validate_x64(string key);

        private static bool Validate(string key)
        {
            // IntPtr.Size is 8 in a 64-bit process, so the call goes through the declaration that
            // matches the process.
            if (IntPtr.Size == 8)
                return Validate_x64(key);
            return Validate_x86(key);
        }

        public static bool Check(string key)
        {
            try
            {
                var result = Validate(key);
                if (result)
                {
                    FailTry = 0;
                    Pass =true;
                        return true;
                }
                else
                {
                    FailTry++;
                    if(FailTry >= 3)
                    {
                        //請等待剩餘秒數
                        var remaining = TimeSpan.FromSeconds(10).TotalMilliseconds - (DateTime.Now - LastCheckKeyTIme).TotalMilliseconds;
                        // Example: a third failure 4 s after the second gives 10000 - 4000 = 6000
                        // ms, and SpinUntil with a condition that never turns true blocks for the
                        // full 6 s.
                        if (remaining > 0)
                            System.Threading.SpinWait.SpinUntil(()=>false,(int)remaining);

                    }
                    LastCheckKeyTIme = DateTime.Now;
                    Pass = false;
                    return false;
                }
            }
            catch(Exception ex)
            {
                
                // Any exception returns false without changing FailTry, the timestamp or Pass.
                return false;
            }
        }
        /// <summary>
        /// Outcome of the last validation that returned normally; false until a successful Check.
        /// </summary>
        internal static bool Pass { get; private set; }

    }


}
