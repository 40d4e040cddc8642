/*
 * Decides whether pro features are unlocked: either a stored key passes an RSA-SHA256 signature
 * check, or a 14-day trial counted from the first run still has days left. Init reads and writes
 * Store.Cfg and a per-user registry value to settle FirstRun, then checks any saved key. Apply and
 * Remove change the saved key, save the config and set the static Valid and Owner fields, which
 * Pro and TrialOver read.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MultiDock
{
    public static class License
    {
        public const int TrialDays = 14;

        // Public half of the signing key; the private half never leaves the vendor.
        const string PublicKey = "<RSAKeyValue><Modulus>sn6l7YP6QovHpaqC/Uav3JmuLgEqTq2oWRkiIii8gWhEYIns2ikIVd+RTkyDWzlzig/aQO//YdLgsC3PJtDbOrPD3bx+YJc49q34tnKMKZ5rAlItmOl1eeRO8OmpcwSmd1+hpbm0Z9d0h8zl1dUGL74djA3aBXRBkTiXfOL3yQI/2Gttta6c5Y7oc8IFahbZZSCjhp8d0oCLe25Cj2CxRBpOaX4lGlDXWhUEDfaR6bKWRjduBq14UcRa9sa8APoxYoVNBXYLPUxMw1bqTYUugsPJqd6SQ05yoOacT0nUjIN9Z35ZNSBG4MkiFGmDb0QfScYDApgcWO+E9sIgU66O5Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        const string RegPath = @"Software\MultiDock";

        public static bool Valid;
        public static string Owner = "";
        public static DateTime FirstRun;

        public static bool Pro { get { return Valid || TrialLeft > 0; } }
        public static int TrialLeft
        {
            get
            {
                // Whole days elapsed, rounded down: a first run 2.9 days ago counts as 2 used,
                // leaving 12.
                int used = (int)Math.Floor((DateTime.UtcNow - FirstRun).TotalDays);
                int left = TrialDays - used;
                // Clamped at zero. Before Init runs, FirstRun is default(DateTime), so the elapsed
                // days are huge and this gives 0.
                return left < 0 ? 0 : left;
            }
        }
        public static bool TrialOver { get { return !Valid && TrialLeft <= 0; } }

        public static void Init()
        {
            // Earliest of the file clock and the registry clock — wiping
            // the folder cannot buy a new trial.
            DateTime fileClock = Store.Cfg.FirstRunUtc > 0 ? new DateTime(Store.Cfg.FirstRunUtc, DateTimeKind.Utc) : DateTime.MaxValue;
            DateTime regClock = RegDate();
            FirstRun = fileClock < regClock ? fileClock : regClock;
            // MaxValue means neither store held a date. A date later than now is treated the same
            // way, and both restart the count from this moment.
            if (FirstRun == DateTime.MaxValue || FirstRun > DateTime.UtcNow) FirstRun = DateTime.UtcNow;
            // The config is saved only when the settled date differs from what it already holds.
            if (Store.Cfg.FirstRunUtc != FirstRun.Ticks) { Store.Cfg.FirstRunUtc = FirstRun.Ticks; Store.Save(); }
            WriteRegDate(FirstRun);

            Owner = ""; Valid = false;
            string o;
            // The saved key is checked again on each Init, so a key past its expiry stops counting
            // as valid.
            if (!string.IsNullOrEmpty(Store.Cfg.LicenseKey) && Check(Store.Cfg.LicenseKey, out o)) { Valid = true; Owner = o; }
        }

        public static bool Apply(string key, out string owner)
        {
            owner = "";
            // Check strips inner whitespace itself, but the key is saved only trimmed, and it is
            // saved only after it verifies.
            if (!Check(key, out owner)) return false;
            Store.Cfg.LicenseKey = key.Trim();
            Store.Save();
            Valid = true; Owner = owner;
            return true;
        }

        public static void Remove()
        {
            Store.Cfg.LicenseKey = "";
            Store.Save();
            Valid = false; Owner = "";
        }

        // Key format: BASE64(payload "Name|0") + "." + BASE64(RSA-SHA256 signature of payload).
        static bool Check(string key, out string owner)
        {
            owner = "";
            if (string.IsNullOrEmpty(key)) return false;
            try
            {
                // Line breaks and spaces from a pasted key are removed before splitting.
                string k = key.Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
                int dot = k.IndexOf('.');
                // The dot must be neither first nor last, so both halves are non-empty; "abc." and
                // ".abc" fail here.
                if (dot <= 0 || dot >= k.Length - 1) return false;
                byte[] data = FromB64(k.Substring(0, dot));
                byte[] sig = FromB64(k.Substring(dot + 1));
                if (data == null || sig == null) return false;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // The signature covers the raw payload bytes, so nothing is parsed until it
                    // verifies.
                    if (!rsa.VerifyData(data, "SHA256", sig)) return false;
                }
                string[] parts = Encoding.UTF8.GetString(data).Split(new char[] { '|' });
                if (parts.Length < 2) return false;
                long expiry;
                if (!long.TryParse(parts[1], out expiry)) return false;
                // The second field is an expiry in UTC ticks, and 0 means the key never expires.
                if (expiry != 0 && DateTime.UtcNow.Ticks > expiry) return false;
                owner = parts[0];
                return true;
            }
            catch { return false; }
        }

        static string ToB64(byte[] b) { return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('='); }
        static byte[] FromB64(string s)
        {
            try
            {
                string t = s.Replace('-', '+').Replace('_', '/');
                // Restores padding stripped by the URL-safe form: 6 characters become 8 with "==".
                // A length of 1 mod 4 is left as is, throws, and gives null.
                switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
                return Convert.FromBase64String(t);
            }
            catch { return null; }
        }

        static DateTime RegDate()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    // The date is kept as a string of UTC ticks under the value "t".
                    object v = k == null ? null : k.GetValue("t");
                    long t;
                    if (v != null && long.TryParse(v.ToString(), out t) && t > 0) return new DateTime(t, DateTimeKind.Utc);
                }
            }
            catch { }
            // MaxValue stands for no date, so it loses the earliest-date comparison in Init.
            return DateTime.MaxValue;
        }

        static void WriteRegDate(DateTime d)
        {
            try
            {
                // Registry failures are ignored; the config copy still holds the date.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null) k.SetValue("t", d.Ticks.ToString(), RegistryValueKind.String);
            }
            catch { }
        }
    }
}
