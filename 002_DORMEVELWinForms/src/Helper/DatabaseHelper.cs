using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DORMEVEL.WinForms.Helper
{
    /// <summary>
    /// All tables of one file, kept in memory and written back whole as JSON on Save. With a
    /// non-empty password the file holds a random 16-byte salt followed by the JSON encrypted with
    /// AES, key and IV derived from the password and salt.
    /// </summary>
    public class DatabaseHelper
    {
        private readonly string file;
        private readonly string password;
        private readonly Dictionary<string, TableInfo> tables;

        public DatabaseHelper(string file, string password)
        {
            this.file = file;
            this.password = password;
            tables = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, TableInfo>>(Crypt(File.ReadAllBytes(file), false))
                : new Dictionary<string, TableInfo>();
        }

        /// <summary>
        /// No transactions are opened, so every change is saved at once.
        /// </summary>
        public bool IsInTransaction() => false;

        public void Save()
        {
            File.WriteAllBytes(file, Crypt(JsonSerializer.SerializeToUtf8Bytes(tables), true));
        }

        public LiteTable<T> Table<T>() where T : class, new()
        {
            string name = typeof(T).Name;
            if (!tables.TryGetValue(name, out var table))
                tables[name] = table = new TableInfo();
            return new LiteTable<T>(this, name, table);
        }

        private byte[] Crypt(byte[] data, bool encrypt)
        {
            if (string.IsNullOrEmpty(password)) return data;
            byte[] salt = new byte[16];
            if (encrypt)
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            else
                Buffer.BlockCopy(data, 0, salt, 0, salt.Length);

            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
            using (var aes = Aes.Create())
            {
                aes.Key = kdf.GetBytes(32);
                aes.IV = kdf.GetBytes(16);
                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return encrypt
                        ? salt.Concat(transform.TransformFinalBlock(data, 0, data.Length)).ToArray()
                        : transform.TransformFinalBlock(data, salt.Length, data.Length - salt.Length);
            }
        }
    }

    public class TableInfo
    {
        public int AutoIncrement { get; set; } = 1;
        public List<JsonElement> Records { get; set; } = new List<JsonElement>();
    }

    public class UserInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
