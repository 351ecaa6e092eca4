/*
 * Keeps the settings in one AES-encrypted JSON file. The file is decrypted once at start into
 * Current and written back shortly after any change to Current. The constructor loads first and
 * only then subscribes to PropertyChanged; the handler restarts a 2-second one-shot timer that
 * ends in Save. Save serialises Current, encrypts it with the key from
 * HardwareIdProvider.GetEncryptionKey and overwrites the file under a lock. A static variant reads
 * the same file without creating the singleton, and a nested codec rearranges Base64 text by
 * rotations without any key.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Ixnetix
{
    /// <summary>
    /// Lazy singleton for app_settings.v2.json under LocalApplicationData\EvveTix. Load and save
    /// problems accumulate in error as user-facing text.
    /// </summary>
    public sealed class SettingsService
    {
        const string FileName = "app_settings.v2.json";

        public static SettingsService Instance => instance.Value;

        /// <summary>
        /// Not null once the constructor finishes: every path in Load either keeps a non-null
        /// deserialized object or assigns defaults.
        /// </summary>
        public AppSettings Current { get; private set; }

        private readonly string _filePath;
        /// <summary>
        /// Holds the pending delayed save. It is replaced on every change, so only the most recent
        /// change schedules the write.
        /// </summary>
        private Timer _saveTimer;

        /// <summary>
        /// This class only appends to it, each message ending with a newline.
        /// </summary>
        public string error = "";

        /// <summary>
        /// Makes the timer thread and direct callers run Save one at a time, so two writes of the
        /// file do not interleave.
        /// </summary>
        private readonly object _saveLock = new object();

        private static readonly Lazy<SettingsService> instance =
            new Lazy<SettingsService>(() => new SettingsService());

        SettingsService()
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvveTix");

            // CreateDirectory does nothing if the folder already exists, and it makes sure Save
            // has a folder to write into.
            Directory.CreateDirectory(dir);
            _filePath = System.IO.Path.Combine(dir, FileName);

            // Current is null until Load assigns it, so the handler can only be attached
            // afterwards.
            Load();
            // Debounce: each change disposes the pending timer and starts a new one that fires
            // once after 2000 ms (Timeout.Infinite means no repeat). Changes at 0, 500 and 1000 ms
            // therefore produce a single Save near 3000 ms, run on a thread-pool thread.
            Current.PropertyChanged += (sender, args) =>
            {
                _saveTimer?.Dispose();

                _saveTimer = new System.Threading.Timer(
                    state => Save(),
                    null,
                    2000,
                    Timeout.Infinite);
            };
        }

        /// <summary>
        /// Reads the settings without creating the singleton or arming auto-save. It returns true
        /// only when the file exists, is non-blank, decrypts, deserializes to a non-null object and
        /// its password-free copy has been logged. The second item should be read only when the
        /// flag is true; otherwise it holds defaults, null or a deserialized object, depending on
        /// where the attempt stopped.
        /// </summary>
        static public (bool, AppSettings) LoadAndDontInitialize()
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvveTix");

            Directory.CreateDirectory(dir);
            string filePath = System.IO.Path.Combine(dir, FileName);

            AppSettings settings = new AppSettings();
            if (System.IO.File.Exists(filePath) == false)
                return (false, settings);

            try
            {
                string encText = System.IO.File.ReadAllText(filePath, Encoding.UTF8);

                if (String.IsNullOrWhiteSpace(encText))
                    return (false, settings);

                string json = DecryptStatic(encText);
                settings = JsonConvert.DeserializeObject<AppSettings>(json);

                if (settings == null)
                    return (false, settings);

                // очищаем пароли для лога
                AppSettings settingsCopyPass = JsonConvert.DeserializeObject<AppSettings>(json);
                settingsCopyPass.Password = "";
                foreach (var item in settingsCopyPass.SomeoneList)
                    item.Password = "";

                var pretty = JsonConvert.SerializeObject(
                    settingsCopyPass,
                    Formatting.Indented);
                ToolClass.Log("SettingsService " + pretty);

                return (true, settings);
            }
            catch (Exception ex)
            {
                ToolClass.Log("Load settings exception " + ex.ToString());
            }

            return (false, settings);
        }

        /// <summary>
        /// A missing file quietly gives defaults. Blank, structureless or unreadable content also
        /// gives defaults, plus an explanation appended to error.
        /// </summary>
        void Load()
        {
            if (System.IO.File.Exists(_filePath) == false)
            {
                Current = new AppSettings();
                return;
            }

            try
            {
                string encText = System.IO.File.ReadAllText(_filePath, Encoding.UTF8);

                if (string.IsNullOrWhiteSpace(encText))
                {
                    this.error += "Файл настроек пуст или отсутствует, будут использоваться настройки по умолчанию.\n";
                    Current = new AppSettings();
                    return;
                }

                // When no key is available, Decrypt returns an empty string after adding its own
                // message to error.
                string json = Decrypt(encText);
                Current = JsonConvert.DeserializeObject<AppSettings>(json);

                // JsonConvert yields null for input such as the literal null, which is valid JSON
                // but produces no object.
                if (Current == null)
                {
                    this.error += "Содержимое файла настроек повреждено, будут использоваться настройки по умолчанию. " +
                        "Ошибка: ⚠️ JSON корректен по синтаксису, но не соответствует структуре AppSettings.\n";
                    Current = new AppSettings();
                    return;
                }

                // сокрытие пароля
                AppSettings settingsCopyPass = JsonConvert.DeserializeObject<AppSettings>(json);

                // обязательные поля
                settingsCopyPass.Password = "";

                // необязательные поля
                foreach (var item in settingsCopyPass.SomeoneList)
                    item.Password = "";

                var pretty = JsonConvert.SerializeObject(
                    settingsCopyPass,
                    Formatting.Indented);
                ToolClass.Log("SettingsService " + pretty);
            }
            catch (Exception ex)
            {
                // Reached on bad Base64, a decryption failure or malformed JSON. It is also
                // reached when SomeoneList is null while the log copy is being blanked. Each case
                // replaces whatever Current held with defaults.
                ToolClass.Log("Load settings exception " + ex.ToString());
                this.error += "Файл настроек поврежден, будут использоваться настройки по умолчанию. Ошибка: " + ex.ToString() + "\n";
                Current = new AppSettings();
            }
        }

        /// <summary>
        /// Disposing the pending timer first means a direct Save cancels a scheduled one.
        /// </summary>
        public void Save()
        {
            lock(_saveLock)
            {
                _saveTimer?.Dispose();
                _saveTimer = null;

                try
                {
                    string json = JsonConvert.SerializeObject(Current, Formatting.Indented);

                    string encText = Encrypt(json);

                    // When Encrypt returns "" (no key), nothing is written, so the stored settings
                    // stay; Encrypt has already added the message to error.
                    if (encText.Length > 0)
                        System.IO.File.WriteAllText(_filePath, encText, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    ToolClass.Log("Save settings exception " + ex.ToString());
                    this.error += "Не удалось сохранить настройки. Ошибка: " + ex.Message + "\n";
                }
            }
        }

        /// <summary>
        /// The output is Base64 of the 16-byte IV followed by the AES ciphertext; for example, 20
        /// bytes fed to the cipher pad to 32, giving 48 bytes and 64 Base64 characters. Aes accepts
        /// only 16, 24 or 32-byte keys; any other length makes setting Key throw into Save's catch.
        /// </summary>
        string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return "";

            byte[] key = HardwareIdProvider.GetEncryptionKey();
            if (key.Length == 0)
            {
                this.error += "Ошибка ключа безопасности при сохранении настроек.\n";
                return "";
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                // A fresh random IV on each call makes identical settings produce different file
                // text. Decrypt reads the IV back from the first block.
                aes.GenerateIV();

                byte[] iv = aes.IV;

                using (var encryptor = aes.CreateEncryptor(aes.Key, iv))
                using (var ms = new System.IO.MemoryStream())
                {
                    // Сначала записываем IV (не зашифрованный)
                    ms.Write(iv, 0, iv.Length);

                    // Затем зашифрованные данные
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (var sw = new System.IO.StreamWriter(cs, Encoding.UTF8))
                    {
                        // The inner usings must close before ToArray, because disposing the
                        // CryptoStream writes the final padded block; without it the ciphertext
                        // would be cut short.
                        sw.Write(plainText);
                    }

                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt: the first 16 bytes are the IV and the rest is ciphertext. Bad Base64
        /// throws FormatException, and a different key or altered bytes normally fail the padding
        /// check with CryptographicException; both end up in Load's catch.
        /// </summary>
        string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return "";

            byte[] fullCipher = Convert.FromBase64String(encryptedText);
            byte[] key = HardwareIdProvider.GetEncryptionKey();

            if (key.Length == 0)
            {
                this.error += "Ошибка ключа безопасности при получении настроек, будут взяты настройки по умолчанию.\n";
                return "";
            }

            using (Aes aes = Aes.Create())
            {
                // BlockSize is given in bits, so 128 / 8 = 16 bytes, the size of the IV that
                // Encrypt wrote.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(fullCipher, 0, iv, 0, iv.Length);

                // The decryptor reads only the bytes after the IV: for a 48-byte blob the stream
                // starts at offset 16 and covers 32 bytes.
                using (var decryptor = aes.CreateDecryptor(key, iv))
                using (var ms = new System.IO.MemoryStream(fullCipher, iv.Length, fullCipher.Length - iv.Length))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new System.IO.StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Same steps as Decrypt, used by the static loader. A missing key yields an empty string
        /// without recording a message, because there is no instance error field here.
        /// </summary>
        static private string DecryptStatic(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return "";

            byte[] fullCipher = Convert.FromBase64String(encryptedText);
           
            byte[] key = HardwareIdProvider.GetEncryptionKey();

            if (key.Length == 0)
            {
                return "";
            }
            using (Aes aes = Aes.Create())
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(fullCipher, 0, iv, 0, iv.Length);

                using (var decryptor = aes.CreateDecryptor(key, iv))
                using (var ms = new System.IO.MemoryStream(fullCipher, iv.Length, fullCipher.Length - iv.Length))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new System.IO.StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Encode turns text into unpadded Base64, swaps its halves and rotates it left by 20
        /// characters. Decode applies the mirror steps in reverse order and then restores the
        /// padding.
        /// </summary>
        public static class SimpleCodec
        {
            public static string Encode(string input)
            {
                // 1. Base64 без '='
                string base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input))
                               .TrimEnd('=');
                // Swaps the halves around mid, rounding down: "abc" gives "YWJj", with mid 2,
                // which becomes "JjYW".
                int mid = base64.Length / 2;
                string rotated = base64.Substring(mid) + base64.Substring(0, mid);

                // 3. Сдвиг урезанной строки на 20 позиций
                int shiftAmount = 20;
                // With 20 or fewer characters the shift equals the length, a full turn that leaves
                // the text unchanged, so "JjYW" stays "JjYW".
                if (rotated.Length <= shiftAmount)
                {
                    // Если строка короче 20 символов, сдвигаем на максимально возможное число
                    shiftAmount = rotated.Length;
                }

                string result = rotated.Substring(shiftAmount) + rotated.Substring(0, shiftAmount);

                // 4. Возвращаем результат
                return result;
            }

            public static string Decode(string input)
            {
                // 4. Сдвиг строки обратно на 20 позиций (в обратную сторону)
                int shiftAmount = 20;
                // Moves the last 20 characters back to the front, reversing Encode's left
                // rotation. At 20 or fewer characters nothing moves, matching Encode's full-turn
                // case.
                if (input.Length > shiftAmount)
                {
                    input = input.Substring(input.Length - shiftAmount) + input.Substring(0, input.Length - shiftAmount);
                }
                // Если строка короче 20 символов, то ничего не делаем — при кодировке остался как есть

                // 3. Обратная перестановка половин (переворот обратно)
                int mid = input.Length / 2;
                // Swaps the halves again around length / 2: "JjYW" gives "YWJj".
                string rotated = input.Substring(mid) + input.Substring(0, mid);

                // 2. Добавляем '=' обратно
                int padding = (4 - rotated.Length % 4) % 4;
                // Pads to a multiple of 4: a length of 6 gets two '=' characters, a length of 4
                // gets none.
                rotated = rotated + new string('=', padding);

                // 1. Декодируем из Base64 в строку
                byte[] bytes = Convert.FromBase64String(rotated);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
        }
    }
}
