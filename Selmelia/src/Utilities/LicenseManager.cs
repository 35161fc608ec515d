/*
 * Activates license keys against a remote JSON license server and keeps the result in a per-user
 * encrypted cache file, which it checks again at startup and on demand. The constructor derives a
 * file key from the machine ID and calls LoadLicenseFromFile. That method tries several candidate
 * keys through TryDecryptLicensePayload and DecryptString, checks the fields and the machine
 * binding token, and re-saves through SaveLicenseToFile when the file used an older key or token.
 * ActivateLicense, VerifyLicenseWithServer and TryReactivateLicense post JSON through one shared
 * certificate-pinned HttpClient and turn the replies into LicenseInfo objects.
 * ValidateCurrentLicense chains these steps, stores the outcome in CurrentLicense, and otherwise
 * falls back to a Free license.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using Newtonsoft.Json.Converters;

namespace Selmelia.Utilities
{
    /// <summary>
    /// The file path, file key and server URL are fixed once the constructor finishes. After that,
    /// CurrentLicense is the only instance state that changes, and only the constructor,
    /// ActivateLicense and ValidateCurrentLicense write it. LoadLicenseFromFile is public but never
    /// touches CurrentLicense.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Serves as both the JSON shape of the cache file and the result object handed to callers.
        /// Public properties without JsonIgnore go into the file. The plain license key never does:
        /// the file carries only the encrypted copy under "k", and the masked in-memory copy is
        /// rebuilt from it on demand.
        /// </summary>
        public class LicenseInfo
        {
            /// <summary>
            /// Written into the file, so a load restores it exactly as saved. LoadLicenseFromFile
            /// and ValidateLoadedLicense can switch it off but never on, so only a successful
            /// server reply creates a valid license.
            /// </summary>
            public bool IsValid { get; set; }

            [JsonProperty("k")]
            public string EncryptedLicenseKey { get; set; }

            public string LicenseType { get; set; }
            public DateTime ActivationDate { get; set; }
            /// <summary>
            /// Ignored when IsLifetime is true; otherwise it is compared with DateTime.UtcNow. A
            /// default value on a non-lifetime license makes ValidateLoadedLicense mark it invalid.
            /// Free placeholders use DateTime.MaxValue so they never count as expired.
            /// </summary>
            public DateTime ExpirationDate { get; set; }
            /// <summary>
            /// The machine ID recorded when the server last accepted the key. IsMachineIdMatch
            /// compares it with the current IDs, and the binding token hashes it. Changing it in
            /// the file without regenerating the token makes ValidateMachineBindingToken fail.
            /// </summary>
            public string MachineId { get; set; }
            /// <summary>
            /// When true, every expiry comparison in this class is skipped and ExpirationDate is
            /// not required.
            /// </summary>
            public bool IsLifetime { get; set; }

            /// <summary>
            /// Holds the server's validatedAt, or local UTC time when the reply lacks one.
            /// ValidateCurrentLicense treats a value more than five minutes ahead of the current
            /// clock as a clock rollback.
            /// </summary>
            [JsonProperty("lastValidatedUtc")]
            public DateTime LastValidatedUtc { get; set; }

            /// <summary>
            /// Excluded from JSON, so a message exists only on objects built during this run and
            /// never survives a save and reload.
            /// </summary>
            [JsonIgnore]
            public string ErrorMessage { get; set; }
            
            // Binding token to prevent license file copying
            [JsonProperty("machineBinding")]
            public string MachineBindingToken { get; set; }
            
            // Obfuscated license key storage (not serialized directly)
            [JsonIgnore]
            private byte[] _obfuscatedKey;
            
            [JsonIgnore]
            private byte[] _keyMask;
            
            // Static storage key that doesn't depend on machine ID (32 bytes for AES-256)
            private static readonly byte[] StorageKey = Encoding.ASCII.GetBytes("STORAGE_KEY_PLACEHOLDER_32_BYTES");

            public void SetObfuscatedKey(string key)
            {
                if (string.IsNullOrEmpty(key))
                {
                    _obfuscatedKey = null;
                    _keyMask = null;
                    EncryptedLicenseKey = null;
                    return;
                }
                
                // Encrypt the key using a static key that doesn't depend on machine ID
                EncryptedLicenseKey = EncryptKeyForStorage(key);
                
                // Also keep an obfuscated copy in memory
                _keyMask = new byte[key.Length * 2]; // *2 for Unicode
                
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(_keyMask);
                }
                
                // key.Length * 2 equals the Encoding.Unicode byte count because UTF-16 spends two
                // bytes on every char, including each half of a surrogate pair. If the counts
                // differed, the XOR loop would index past the mask.
                byte[] keyBytes = Encoding.Unicode.GetBytes(key);
                _obfuscatedKey = new byte[keyBytes.Length];
                
                for (int i = 0; i < keyBytes.Length; i++)
                {
                    _obfuscatedKey[i] = (byte)(keyBytes[i] ^ _keyMask[i]);
                }

                // Wipes the temporary plain byte array. The caller's key string itself stays in
                // managed memory untouched.
                Array.Clear(keyBytes, 0, keyBytes.Length);
            }

            public string GetDeobfuscatedKey()
            {
                // First try obfuscated key (runtime storage)
                if (_obfuscatedKey != null && _keyMask != null)
                {
                    byte[] keyBytes = new byte[_obfuscatedKey.Length];

                    for (int i = 0; i < _obfuscatedKey.Length; i++)
                    {
                        keyBytes[i] = (byte)(_obfuscatedKey[i] ^ _keyMask[i]);
                    }

                    string value = Encoding.Unicode.GetString(keyBytes);
                    Array.Clear(keyBytes, 0, keyBytes.Length);
                    return value;
                }
                
                // Otherwise try to decrypt from storage
                if (!string.IsNullOrEmpty(EncryptedLicenseKey))
                {
                    // DecryptKeyFromStorage returns null on any failure, which falls through to
                    // the null result below rather than throwing.
                    string decryptedKey = DecryptKeyFromStorage(EncryptedLicenseKey);
                    if (!string.IsNullOrEmpty(decryptedKey))
                    {
                        // Cache the decrypted key for future use
                        SetObfuscatedKey(decryptedKey);
                        return decryptedKey;
                    }
                }
                
                return null; // Return null if no key is set or can't be decrypted
            }
            
            // Encrypt key for storage using the static key
            private static string EncryptKeyForStorage(string key)
            {
                // The output is the base64 of a 16-byte random IV followed by AES ciphertext,
                // using the default CBC mode with PKCS7 padding. Example: a 20-char ASCII key
                // gives 20 UTF-8 bytes, padded to 32, plus the 16-byte IV = 48 bytes, or 64 base64
                // chars. Any exception returns null, which leaves EncryptedLicenseKey null.
                try
                {
                    // Generate random IV for this encryption
                    byte[] iv = new byte[16];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(iv);
                    }
                    
                    using (Aes aes = Aes.Create())
                    {
                        // StorageKey has to be 16, 24 or 32 bytes, or this assignment throws and
                        // the method returns null. A saved valid license without "k" is then
                        // discarded by ValidateLoadedLicense on the next load.
                        aes.Key = StorageKey;
                        aes.IV = iv;

                        using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        using (MemoryStream msEncrypt = new MemoryStream())
                        {
                            // Write IV first, then encrypted data
                            msEncrypt.Write(iv, 0, iv.Length);
                            
                            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                swEncrypt.Write(key);
                            }
                            // The StreamWriter and CryptoStream are disposed before this line,
                            // which flushes the final padded block into msEncrypt. ToArray still
                            // works even though disposing the CryptoStream closed the
                            // MemoryStream.
                            return Convert.ToBase64String(msEncrypt.ToArray());
                        }
                    }
                }
                catch
                {
                    // If encryption fails for any reason, return null
                    return null;
                }
            }
            
            // Decrypt key from storage using the static key
            private static string DecryptKeyFromStorage(string encryptedKey)
            {
                // Reverses EncryptKeyForStorage: the first 16 bytes are the IV and the rest is
                // ciphertext. Invalid base64, a different StorageKey, or a padding error all throw
                // and come back as null.
                try
                {
                    byte[] cipherText = Convert.FromBase64String(encryptedKey);
                    
                    // The IV is the first 16 bytes
                    if (cipherText.Length < 17) // 16 bytes IV + at least 1 byte data
                        return null;
                    
                    byte[] iv = new byte[16];
                    // Copies the IV out so the decryptor starts from the same chaining value the
                    // encryptor used.
                    Array.Copy(cipherText, 0, iv, 0, 16);
                    
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = StorageKey;
                        aes.IV = iv;

                        // The MemoryStream view starts at offset 16, so the IV prefix is not fed
                        // into the decryptor.
                        using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        using (MemoryStream msDecrypt = new MemoryStream(cipherText, 16, cipherText.Length - 16))
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // StreamReader defaults to UTF-8, matching the StreamWriter used for
                            // encryption.
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
                catch
                {
                    // If decryption fails for any reason, return null
                    return null;
                }
            }
        }
        
        /// <summary>
        /// The reply body for the activate, reactivate and verify calls. Dates go through
        /// IsoDateTimeConverter. A missing validatedAt stays default(DateTime), which every caller
        /// replaces with DateTime.UtcNow.
        /// </summary>
        private class LicenseResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }
            
            [JsonProperty("message")]
            public string Message { get; set; }
            
            [JsonProperty("licenseType")]
            public string LicenseType { get; set; }

            [JsonProperty("expirationDate")]
            [JsonConverter(typeof(IsoDateTimeConverter))]
            public DateTime ExpirationDate { get; set; }
            
            [JsonProperty("isLifetime")]
            public bool IsLifetime { get; set; }

            [JsonProperty("validatedAt")]
            [JsonConverter(typeof(IsoDateTimeConverter))]
            public DateTime ValidatedAt { get; set; }
        }
        
        /// <summary>
        /// Read only by ActivateLicense, to pull a message out of a non-success HTTP reply.
        /// </summary>
        private class ErrorResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }
            
            [JsonProperty("message")]
            public string Message { get; set; }
        }
        
        /// <summary>
        /// The base URL ends with an action query parameter, so callers append "activate",
        /// "reactivate" or "verify" directly to it.
        /// </summary>
        private const string DefaultLicenseServerUrl = "https://license-api.example/license_api.php?action=";
        /// <summary>
        /// EncryptString writes only the V3 form. DecryptString still reads V2 files and files with
        /// no prefix.
        /// </summary>
        private const string LicenseFileFormatV3Prefix = "V3|";
        private const string LicenseFileFormatV2Prefix = "V2|";
        private readonly string _licenseFilePath;
        /// <summary>
        /// Holds 32 hex chars derived from the current primary machine ID when the instance is
        /// built. It seeds the DPAPI entropy for every save and is the first key added to the read
        /// candidates.
        /// </summary>
        private readonly string _encryptionKey;
        
        // HTTP client with certificate pinning
        private static readonly Lazy<HttpClient> _httpClientLazy = new Lazy<HttpClient>(() =>
        {
            // Create a handler that performs certificate validation
            var handler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ValidateCertificate
            };

            // A single client shared by all instances, built on first use; Lazy's default
            // thread-safe mode runs this factory once. The 15-second timeout covers every server
            // call and shows up as TaskCanceledException.
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Every request to the license server carries this fixed agent string and asks for a
            // JSON reply.
            client.DefaultRequestHeaders.Add("User-Agent", "Selmelia License Manager");
            
            return client;
        });
        
        /// <summary>
        /// Every license-server request goes through this client, so the pinning callback applies
        /// to all of them. IsInternetAvailable uses its own plain client.
        /// </summary>
        private static HttpClient SecureHttpClient => _httpClientLazy.Value;
        
        private static string GetConfiguredLicenseServerUrl()
        {
            return DefaultLicenseServerUrl;
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the URL is already set by the
        /// time the constructor loads the file.
        /// </summary>
        private readonly string _licenseServerUrl = GetConfiguredLicenseServerUrl();
        
        // Optional leaf certificate public key hash (empty = not pinned)
        private static readonly string LeafCertificateHash = "";

        // SHA-256 hashes of trusted CA public keys in the server's chain
        private static readonly string[] TrustedCaHashes = new[]
        {
            "1FB00C600BE270DDBE51C14F073DE4257083986AD322D661E2E8D404AF21A168",
            "612A142F8081CE8E5A27F112F604994EC6AFB20B47B222CB9D31BE04A51DA2B9",
            "3DDE32FFC4709BB1A3FF76D35441F4AE7FE05EE28AE5D617A75BD36EEE6BF5CA",
        };

        /// <summary>
        /// Custom certificate validation: requires a clean SSL policy result, then
        /// accepts the connection if the leaf public key matches the optional leaf pin
        /// or any certificate in the chain matches one of the trusted CA pins.
        /// </summary>
        private static bool ValidateCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // First level: Check basic SSL policy errors
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
            {
                // Any platform validation failure (name mismatch, untrusted or broken chain)
                // rejects before the pins are checked. The pins can only narrow the platform's own
                // validation, never widen it.
                return false;
            }
            
            // Second level: Validate certificate fingerprint
            if (certificate == null)
            {
                return false;
            }
            
            try
            {
                using (var sha256 = SHA256.Create())
                {
                    // Leaf cert pin, only when configured
                    byte[] leafKeyData = certificate.GetPublicKey();
                    // GetPublicKey returns the raw key bytes without the algorithm identifier. The
                    // SHA-256 becomes 64 uppercase hex chars, the same format as the pin strings.
                    string leafKeyHash = BitConverter.ToString(sha256.ComputeHash(leafKeyData))
                        .Replace("-", "").ToUpperInvariant();
                    // An empty leaf pin skips this check. The comparison is a prefix match, so a
                    // pin string shorter than 64 chars accepts any hash that starts with it.
                    if (!string.IsNullOrEmpty(LeafCertificateHash) && leafKeyHash.StartsWith(LeafCertificateHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // CA pins: walk the validated chain elements
                    if (chain != null && chain.ChainElements != null)
                    {
                        // Walks every chain element, the leaf included. The first element whose
                        // key hash equals any trusted entry accepts the connection.
                        foreach (var element in chain.ChainElements)
                        {
                            if (element.Certificate != null)
                            {
                                byte[] pubKeyData = element.Certificate.GetPublicKey();
                                string elementKeyHash = BitConverter.ToString(sha256.ComputeHash(pubKeyData))
                                    .Replace("-", "").ToUpperInvariant();

                                // Check against all trusted CA hashes
                                foreach (var trustedHash in TrustedCaHashes)
                                {
                                    if (elementKeyHash.Equals(trustedHash, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                
                // No pin matched, so the handshake is refused and PostAsync throws
                // HttpRequestException to the calling method.
                return false;
            }
            catch (Exception)
            {
                // Conservative fallback: reject on validation errors
                return false;
            }
        }
        
        /// <summary>
        /// Starts as a Free placeholder. Readers see whatever the last constructor, activation or
        /// validation run stored here.
        /// </summary>
        public LicenseInfo CurrentLicense { get; private set; }

        /// <summary>
        /// Fixes the file at LocalApplicationData\Selmelia\license.dat, derives the file key,
        /// starts from Free, then loads the file without contacting any server. Loading can re-save
        /// a migrated file. Only a loaded license that is valid and unexpired replaces Free.
        /// </summary>
        public LicenseManager()
        {
            // Initialize license file path.
            _licenseFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Selmelia",
                "license.dat");
                
            // Initialize encryption key
            _encryptionKey = GenerateStableEncryptionKey();
            
            // Default to Free license
            CurrentLicense = new LicenseInfo
            {
                IsValid = false,
                LicenseType = "Free",
                ExpirationDate = DateTime.MaxValue
            };
            
            // Ensure the directory exists
            var directory = Path.GetDirectoryName(_licenseFilePath);
            // The directory is created up front so that later SaveLicenseToFile calls can write
            // without checking.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            // Attempt to load and validate existing license from file
            try
            {
                LicenseInfo loadedLicense = LoadLicenseFromFile();
                // LoadLicenseFromFile returns null for a missing, undecryptable or unparsable
                // file, so those cases keep the Free default.
                if (loadedLicense != null && !string.IsNullOrWhiteSpace(loadedLicense.LicenseType))
                {
                    // Check if expired
                    bool isExpired = !loadedLicense.IsLifetime && loadedLicense.ExpirationDate <= DateTime.UtcNow;

                    // A license that is invalid but not expired leaves Free in place and keeps its
                    // file. An expired one has its file deleted whatever its IsValid value.
                    if (loadedLicense.IsValid && !isExpired)
                    {
                        CurrentLicense = loadedLicense;
                    }
                    else if (isExpired)
                    {
                        // Delete expired license file immediately
                        try { File.Delete(_licenseFilePath); } catch { }
                    }
                }
            }
            catch
            {
                // LoadLicenseFromFile catches its own errors, so this guard covers the remaining
                // steps and restores the Free default if any of them throws.
                CurrentLicense = new LicenseInfo
                {
                    IsValid = false,
                    LicenseType = "Free",
                    ExpirationDate = DateTime.MaxValue
                };
            }
        }
        
        /// <summary>
        /// Re-reads the file instead of trusting CurrentLicense, and needs both a stored key and
        /// IsValid. It checks the machine ID, then clock rollback, then expiry, then server
        /// verification when online. Every return path sets CurrentLicense first. Local failures
        /// and exceptions end in a Free license.
        /// </summary>
        public async Task<LicenseInfo> ValidateCurrentLicense()
        {
            try
            {
                // Check for local license file first
                var licenseInfo = LoadLicenseFromFile();
                if (licenseInfo != null && !string.IsNullOrEmpty(licenseInfo.GetDeobfuscatedKey()) && licenseInfo.IsValid)
                {
                    // Check if this license was activated on this machine
                    string currentMachineId = MachineIdentifier.GetMachineId();
                    bool machineMatches = IsMachineIdMatch(licenseInfo.MachineId, currentMachineId);

                    // If the IDs differ, reactivation is tried only when the connectivity probe
                    // succeeds. If that fails, the flags below are set and control continues to
                    // the Free fallback after this block.
                    if (!machineMatches)
                    {
                        // Machine ID has changed, try to re-activate with the current machine ID
                        // This handles cases where the system configuration has changed slightly
                        if (await IsInternetAvailable())
                        {
                            // Sends the key from the old file to the reactivate action. A valid
                            // reply replaces both CurrentLicense and the file, with the current
                            // machine ID and a new binding token.
                            var reactivatedLicense = await TryReactivateLicense(licenseInfo.GetDeobfuscatedKey());
                            if (reactivatedLicense.IsValid)
                            {
                                CurrentLicense = reactivatedLicense;
                                SaveLicenseToFile(reactivatedLicense);
                                return reactivatedLicense;
                            }
                        }

                        // Re-activation failed: the license is not valid here
                        licenseInfo.IsValid = false;
                        licenseInfo.ErrorMessage = "License is not valid for this machine. Your computer's identity may have changed.";
                    }
                    else
                    {
                        // Detect system-clock rollback: if the stored last-validation
                        // timestamp is in the future, someone set the clock back.
                        if (licenseInfo.LastValidatedUtc != default(DateTime)
                            && DateTime.UtcNow < licenseInfo.LastValidatedUtc.AddMinutes(-5))
                        {
                            licenseInfo.IsValid = false;
                            licenseInfo.ErrorMessage = "System clock appears to have been set back. Please restore the correct date and time.";
                            // Delete the file so they can't retry with the old, valid license
                            try { File.Delete(_licenseFilePath); } catch { }
                        }
                        // Check if license has expired
                        else if (!licenseInfo.IsLifetime && licenseInfo.ExpirationDate < DateTime.UtcNow)
                        {
                            licenseInfo.IsValid = false;
                            licenseInfo.ErrorMessage = "License has expired";
                            // Delete expired license
                            try { File.Delete(_licenseFilePath); } catch { }
                        }
                        else
                        {
                            // Online verification if we have internet access
                            bool isOnline = await IsInternetAvailable();
                            // Offline, the cached file is accepted with no server contact. The
                            // probe tests general reachability, not the license server itself.
                            if (!isOnline)
                            {
                                // Accept cached license in offline mode
                                CurrentLicense = licenseInfo;
                                return licenseInfo;
                            }

                            // Verify license online
                            string licenseKey = licenseInfo.GetDeobfuscatedKey();
                            var onlineVerification = await VerifyLicenseWithServer(licenseKey);
                            // VerifyLicenseWithServer's texts are matched as case-sensitive
                            // substrings. Its connect failure, "Could not connect to license
                            // server: connection error", matches and keeps the cached license.
                            // "Server returned 503: ..." matches none of the five words, because
                            // "Server" is capitalised.
                            if (!onlineVerification.IsValid)
                            {
                                // Network errors should not invalidate the license — keep the cached
                                // license as valid when the server is temporarily unreachable
                                if (onlineVerification.ErrorMessage?.Contains("connection") == true ||
                                    onlineVerification.ErrorMessage?.Contains("timeout") == true ||
                                    onlineVerification.ErrorMessage?.Contains("server") == true ||
                                    onlineVerification.ErrorMessage?.Contains("SSL") == true ||
                                    onlineVerification.ErrorMessage?.Contains("certificate") == true)
                                {
                                    licenseInfo.ErrorMessage = null;
                                    CurrentLicense = licenseInfo;
                                    return licenseInfo;
                                }
                            }

                            // The server reply replaces the local copy. Saving refreshes
                            // LastValidatedUtc, the key encryption and the binding token.
                            if (onlineVerification.IsValid)
                            {
                                // Server confirmed - update with server's authoritative validation time
                                CurrentLicense = onlineVerification;
                                SaveLicenseToFile(onlineVerification);
                                return onlineVerification;
                            }
                            else
                            {
                                // Keep the local license on machine/activation related messages
                                if (onlineVerification.ErrorMessage?.Contains("machine") == true ||
                                    onlineVerification.ErrorMessage?.Contains("activated") == true)
                                {
                                    // Rejections mentioning "machine" or "activated" keep the
                                    // locally valid license and leave the file as it is.
                                    CurrentLicense = licenseInfo;
                                    return licenseInfo;
                                }

                                // Clear the saved license on other errors
                                try { File.Delete(_licenseFilePath); } catch { }
                                // Any other rejection deletes the file and returns Free with the
                                // server's message, so the key has to be activated again.
                                CurrentLicense = new LicenseInfo
                                {
                                    IsValid = false,
                                    LicenseType = "Free",
                                    ExpirationDate = DateTime.MaxValue,
                                    ErrorMessage = onlineVerification.ErrorMessage
                                };
                                return CurrentLicense;
                            }
                        }
                    }
                }
                    
                // No valid license found, set to Free
                CurrentLicense = new LicenseInfo
                {
                    IsValid = false,
                    LicenseType = "Free",
                    ExpirationDate = DateTime.MaxValue
                };
                
                // Reached when there is no file, no key, or IsValid is false, or when a check
                // above failed. An ErrorMessage set on licenseInfo is not copied into this Free
                // result.
                return CurrentLicense;
            }
            catch (Exception ex)
            {
                // Any unexpected exception during validation ends in Free, with the exception text
                // in the message.
                CurrentLicense = new LicenseInfo
                {
                    IsValid = false,
                    LicenseType = "Free",
                    ExpirationDate = DateTime.MaxValue,
                    ErrorMessage = "Error validating license: " + ex.Message
                };
                return CurrentLicense;
            }
        }
        
        /// <summary>
        /// Compares ordinally: first the current primary ID, then each entry of GetAllMachineIds.
        /// An empty stored ID never matches. A null current ID simply fails the first comparison
        /// and the list is still searched.
        /// </summary>
        private bool IsMachineIdMatch(string storedMachineId, string currentMachineId)
        {
            if (string.IsNullOrEmpty(storedMachineId))
            {
                return false; // No machine ID stored, consider it invalid
            }
            
            // Check exact match first
            if (storedMachineId == currentMachineId)
            {
                return true;
            }
            
            // Check against all possible machine ID variations
            var allMachineIds = MachineIdentifier.GetAllMachineIds();
            foreach (var machineId in allMachineIds)
            {
                if (storedMachineId == machineId)
                {
                    return true; // Found a match in one of the ID variations
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Never throws. Network errors, non-2xx status, Success false or an unparsable body all
        /// yield IsValid false with no message. It neither saves nor sets CurrentLicense; the
        /// caller decides both.
        /// </summary>
        private async Task<LicenseInfo> TryReactivateLicense(string licenseKey)
        {
            try
            {
                // Sends the primary machine ID and all alternative IDs,
                // so the server can recognize the machine if its ID has changed
                string machineId = MachineIdentifier.GetMachineId();
                string[] alternativeIds = MachineIdentifier.GetAllMachineIds();
                
                // The action name is sent in the body as well as appended to the URL.
                var reactivateData = new
                {
                    licenseKey = licenseKey,
                    machineId = machineId,
                    machineIds = alternativeIds,
                    appVersion = GetAppVersion(),
                    action = "reactivate"
                };
                
                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(reactivateData),
                    Encoding.UTF8,
                    "application/json");
                
                var response = await SecureHttpClient.PostAsync($"{_licenseServerUrl}reactivate", jsonContent);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    var licenseResponse = JsonConvert.DeserializeObject<LicenseResponse>(responseContent);
                    
                    if (licenseResponse.Success)
                    {
                        var licenseInfo = new LicenseInfo
                        {
                            IsValid = true,
                            LicenseType = licenseResponse.LicenseType,
                            ActivationDate = DateTime.Now,
                            ExpirationDate = licenseResponse.ExpirationDate,
                            IsLifetime = licenseResponse.IsLifetime
                        };
                        // Prefers the server's validation time so that the rollback check in
                        // ValidateCurrentLicense compares against server time.
                        licenseInfo.LastValidatedUtc = licenseResponse.ValidatedAt != default(DateTime)
                            ? licenseResponse.ValidatedAt
                            : DateTime.UtcNow;
                        
                        // Update machine ID to current one
                        licenseInfo.MachineId = machineId;
                        licenseInfo.SetObfuscatedKey(licenseKey);
                        
                        return licenseInfo;
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail reactivation attempt
            }
            
            return new LicenseInfo { IsValid = false };
        }
        
        /// <summary>
        /// Probes connectivity, posts the key with all machine IDs, and on success saves the file
        /// and sets CurrentLicense. Every failure returns IsValid false with a user-facing message
        /// and leaves CurrentLicense and the file untouched.
        /// </summary>
        public async Task<LicenseInfo> ActivateLicense(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                // Null or empty input is rejected before any network traffic or probe.
                return new LicenseInfo { IsValid = false, ErrorMessage = "License key cannot be empty" };
            }
            
            try
            {
                // First check for internet connectivity
                if (!await IsInternetAvailable())
                {
                    // Activation refuses to proceed offline, unlike validation, which accepts a
                    // cached file when offline.
                    return new LicenseInfo 
                    { 
                        IsValid = false, 
                        ErrorMessage = "No internet connection. Please connect to the internet to activate your license." 
                    };
                }
                
                // Prepare activation request sending the primary machine ID along with alternatives
                string machineId = MachineIdentifier.GetMachineId();
                string[] alternativeIds = MachineIdentifier.GetAllMachineIds();
                
                var activationData = new
                {
                    licenseKey = licenseKey,
                    machineId = machineId,
                    machineIds = alternativeIds, // Send all alternative IDs to help identify the machine
                    appVersion = GetAppVersion()
                };
                
                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(activationData),
                    Encoding.UTF8,
                    "application/json");
                
                // Send request to server
                string activateUrl = $"{_licenseServerUrl}activate";
                HttpResponseMessage response;
                // Transport failures get their own messages: HttpRequestException (which includes
                // a rejected certificate) and TaskCanceledException (the 15-second timeout).
                try
                {
                    response = await SecureHttpClient.PostAsync(activateUrl, jsonContent);
                }
                catch (HttpRequestException)
                {
                    return new LicenseInfo 
                    { 
                        IsValid = false, 
                        ErrorMessage = "Could not connect to license server. Please check your internet connection."
                    };
                }
                catch (TaskCanceledException)
                {
                    return new LicenseInfo 
                    { 
                        IsValid = false, 
                        ErrorMessage = "Connection to license server timed out. Please try again."
                    };
                }
                
                var responseContent = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Parse response
                        var licenseResponse = JsonConvert.DeserializeObject<LicenseResponse>(responseContent);
                        
                        // An empty or "null" body deserializes to null, so this line throws
                        // NullReferenceException. The outer catch reports that as "Activation
                        // error: ...", not the JsonException text.
                        if (licenseResponse.Success)
                        {
                            // Create license info
                            var licenseInfo = new LicenseInfo
                            {
                                IsValid = true,
                                LicenseType = licenseResponse.LicenseType,
                                ActivationDate = DateTime.Now,
                                ExpirationDate = licenseResponse.ExpirationDate,
                                IsLifetime = licenseResponse.IsLifetime,
                                LastValidatedUtc = licenseResponse.ValidatedAt != default(DateTime)
                                    ? licenseResponse.ValidatedAt
                                    : DateTime.UtcNow,
                                MachineId = machineId
                            };
                            
                            // The key is stored before the save so that the file receives "k". The
                            // license is saved before CurrentLicense is set.
                            licenseInfo.SetObfuscatedKey(licenseKey);

                            // Save license to disk
                            SaveLicenseToFile(licenseInfo);
                            
                            CurrentLicense = licenseInfo;
                            return licenseInfo;
                        }
                        else
                        {
                            string serverMessage = licenseResponse.Message ?? "License activation failed";

                            // Surface a more helpful message for common key errors
                            if (serverMessage.IndexOf("expir", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                serverMessage = "This license key has expired. Please renew your license to continue.";
                            }

                            return new LicenseInfo
                            {
                                IsValid = false,
                                ErrorMessage = serverMessage
                            };
                        }
                    }
                    catch (JsonException)
                    {
                        return new LicenseInfo 
                        { 
                            IsValid = false, 
                            ErrorMessage = "Invalid response from server. Please try again." 
                        };
                    }
                }
                else
                {
                    try
                    {
                        // Try to parse error message from response
                        var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
                        
                        // A non-JSON body throws JsonException, and an empty body yields null so
                        // .Message throws. Both land in the bare catch below, which reports, for
                        // example, "Server returned 403: Forbidden". A body without a message
                        // field falls back to the same status text here.
                        return new LicenseInfo
                        {
                            IsValid = false,
                            ErrorMessage = errorResponse.Message ?? $"Server returned {(int)response.StatusCode}: {response.ReasonPhrase}"
                        };
                    }
                    catch
                    {
                        return new LicenseInfo
                        {
                            IsValid = false,
                            ErrorMessage = $"Server returned {(int)response.StatusCode}: {response.ReasonPhrase}"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything not caught above becomes an activation failure with the exception text;
                // nothing escapes to the caller.
                return new LicenseInfo { IsValid = false, ErrorMessage = "Activation error: " + ex.Message };
            }
        }
        
        /// <summary>
        /// Works like ActivateLicense but with no connectivity probe, no save and no CurrentLicense
        /// update, and it never throws. Only HttpRequestException gets the "connection error"
        /// wording that ValidateCurrentLicense treats as transient. A timeout reaches the outer
        /// catch as "Verification error: " plus the exception text.
        /// </summary>
        private async Task<LicenseInfo> VerifyLicenseWithServer(string licenseKey)
        {
            try
            {
                // Prepare verification request with the primary machine ID
                string machineId = MachineIdentifier.GetMachineId();
                
                // Also send all possible machine IDs to help with identification if the primary ID has changed
                string[] alternativeIds = MachineIdentifier.GetAllMachineIds();
                
                // Unlike activation and reactivation, this payload carries no app version.
                var verifyData = new
                {
                    licenseKey = licenseKey,
                    machineId = machineId,
                    machineIds = alternativeIds // Server can use these to identify the machine if the primary ID has changed
                };
                
                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(verifyData),
                    Encoding.UTF8,
                    "application/json");
                
                HttpResponseMessage response;
                string responseContent;
                
                try
                {
                    // Send request to server
                    response = await SecureHttpClient.PostAsync($"{_licenseServerUrl}verify", jsonContent);
                }
                catch (HttpRequestException)
                {
                    return new LicenseInfo { IsValid = false, ErrorMessage = "Could not connect to license server: connection error" };
                }
                
                // Read and process response
                responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Parse response
                        var licenseResponse = JsonConvert.DeserializeObject<LicenseResponse>(responseContent);

                        // Success builds a fresh valid license with the current machine ID and
                        // key. ValidateCurrentLicense then saves it.
                        if (licenseResponse.Success)
                        {
                            // Create license info with server-declared values
                            var licenseInfo = new LicenseInfo
                            {
                                IsValid = true,
                                LicenseType = licenseResponse.LicenseType,
                                ActivationDate = DateTime.Now,
                                ExpirationDate = licenseResponse.ExpirationDate,
                                IsLifetime = licenseResponse.IsLifetime
                            };
                            licenseInfo.LastValidatedUtc = licenseResponse.ValidatedAt != default(DateTime)
                                ? licenseResponse.ValidatedAt
                                : DateTime.UtcNow;

                            // Update the machine ID to the current one for consistency
                            licenseInfo.MachineId = machineId;
                            licenseInfo.SetObfuscatedKey(licenseKey);

                            return licenseInfo;
                        }
                        else
                        {
                            // A declined verification passes the server's text through.
                            // ValidateCurrentLicense picks the next step by looking for "machine"
                            // or "activated" in it.
                            return new LicenseInfo
                            {
                                IsValid = false,
                                ErrorMessage = licenseResponse.Message ?? "License verification failed"
                            };
                        }
                    }
                    catch (JsonException)
                    {
                        return new LicenseInfo { IsValid = false, ErrorMessage = "Invalid response from server" };
                    }
                }
                else
                {
                    // Non-success status text begins with a capital "Server", which the
                    // transient-error check in ValidateCurrentLicense does not match.
                    return new LicenseInfo
                    {
                        IsValid = false,
                        ErrorMessage = $"Server returned {(int)response.StatusCode}: {response.ReasonPhrase}"
                    };
                }
            }
            catch (Exception ex)
            {
                return new LicenseInfo { IsValid = false, ErrorMessage = "Verification error: " + ex.Message };
            }
        }
        
        /// <summary>
        /// Recomputes the binding token from the license's MachineId and the current ID list, then
        /// serializes. That order puts the new token into the JSON. It mutates the passed object,
        /// overwrites the file in V3 form under _encryptionKey, and swallows failures, so callers
        /// cannot tell whether the write happened.
        /// </summary>
        private void SaveLicenseToFile(LicenseInfo licenseInfo)
        {
            try
            {
                // Create machine binding token to prevent file transfer between machines
                licenseInfo.MachineBindingToken = GenerateMachineBindingToken(licenseInfo.MachineId);
                
                // Serialize license info
                var json = JsonConvert.SerializeObject(licenseInfo);

                // Encrypt the serialized data
                string encryptedData = EncryptString(json, _encryptionKey);

                // Save to file
                File.WriteAllText(_licenseFilePath, encryptedData);
            }
            catch (Exception)
            {
                // Saving is best-effort
            }
        }
        
        /// <summary>
        /// Returns null when the file is missing, undecryptable, unparsable or rejected by
        /// ValidateLoadedLicense. Returns an invalid object with a message when the binding check
        /// fails. May re-save the file to migrate it. Does not set CurrentLicense.
        /// </summary>
        public LicenseInfo LoadLicenseFromFile()
        {
            try
            {
                if (!File.Exists(_licenseFilePath))
                {
                    return null;
                }

                string fileContent = File.ReadAllText(_licenseFilePath);

                // Try all known key candidates to handle upgrades (new stable IDs)
                // while still supporting older installs and formats.
                string licenseJson = null;
                string encryptionKeyUsed = null;
                bool needsEncryptionUpgrade = false;

                if (!TryDecryptLicensePayload(fileContent, out licenseJson, out encryptionKeyUsed))
                {
                    return null;
                }

                // Example: a file written under a key from an older machine ID decrypts with a
                // different candidate, so this flag is true and a valid license is re-saved under
                // the current key.
                needsEncryptionUpgrade = !string.Equals(encryptionKeyUsed, _encryptionKey, StringComparison.Ordinal);

                // Deserialize license info
                var licenseInfo = JsonConvert.DeserializeObject<LicenseInfo>(licenseJson);

                // Validate the loaded data
                licenseInfo = ValidateLoadedLicense(licenseInfo);
                if (licenseInfo == null)
                {
                    return null;
                }

                bool needsMachineMigration = false;

                // A token mismatch returns at once with IsValid false, before any migration, so
                // the file is never re-bound to this machine.
                if (!string.IsNullOrEmpty(licenseInfo.MachineBindingToken))
                {
                    // Validate machine binding token to prevent cross-machine license use
                    if (!ValidateMachineBindingToken(licenseInfo, out needsMachineMigration))
                    {
                        licenseInfo.IsValid = false;
                        licenseInfo.ErrorMessage = "License file is bound to a different machine";
                        return licenseInfo;
                    }
                }
                else
                {
                    // No binding token yet: re-save with one
                    needsMachineMigration = true;
                }

                // Migrate license data if it was created with older keys/tokens
                if ((needsEncryptionUpgrade || needsMachineMigration) && licenseInfo != null && licenseInfo.IsValid)
                {
                    // Migration runs only for valid licenses; invalid ones are returned as they
                    // are.
                    string newMachineId = MachineIdentifier.GetMachineId();

                    // MachineId is replaced only when the stored ID still matches one of the
                    // current IDs. Otherwise the stored ID is kept, and the re-save binds the new
                    // token to it.
                    if (IsMachineIdMatch(licenseInfo.MachineId, newMachineId))
                    {
                        licenseInfo.MachineId = newMachineId;
                    }

                    // Re-save so the file is upgraded to the current encryption key
                    // and the refreshed machine binding token.
                    SaveLicenseToFile(licenseInfo);
                }
                
                return licenseInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Always writes V3: the UTF-8 JSON protected by DPAPI for the current Windows user, with
        /// entropy from CreateLocalLicenseEntropy(key). Unprotect needs the same user and the same
        /// entropy, so a wrong candidate key throws and TryDecryptLicensePayload moves to the next
        /// one.
        /// </summary>
        private string EncryptString(string plainText, string key)
        {
            try 
            {
                // V3 format: DPAPI (CurrentUser) protection with entropy derived from the key
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), CreateLocalLicenseEntropy(key), DataProtectionScope.CurrentUser);
                return LicenseFileFormatV3Prefix + Convert.ToBase64String(protectedBytes);
            }
            catch (Exception)
            {
                throw; // Re-throw to handle in caller
            }
        }
        
        /// <summary>
        /// Chooses the format by prefix: V3 (DPAPI), V2 (HMAC plus AES) or unprefixed AES. It
        /// reports every failure by throwing, because TryDecryptLicensePayload relies on those
        /// exceptions to reject a candidate key.
        /// </summary>
        private string DecryptString(string cipherText, string key)
        {
            try 
            {
                // Fixed all-zero IV used by the older AES formats
                byte[] iv = new byte[16];
                
                string data;
                
                if (cipherText.StartsWith(LicenseFileFormatV3Prefix, StringComparison.Ordinal))
                {
                    // V3: DPAPI-protected JSON
                    string base64 = cipherText;
                    int prefixLength = LicenseFileFormatV3Prefix.Length;
                    // Drops the "V3|" prefix. Example: "V3|QUJD" leaves "QUJD" for base64
                    // decoding.
                    string base64Only = base64.Substring(prefixLength, base64.Length - prefixLength);
                    byte[] protectedBytes = Convert.FromBase64String(base64Only);
                    byte[] unprotectedBytes = ProtectedData.Unprotect(protectedBytes, CreateLocalLicenseEntropy(key), DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(unprotectedBytes);
                }
                else if (cipherText.StartsWith(LicenseFileFormatV2Prefix, StringComparison.Ordinal))
                {
                    // V2 format: V2|payload|hmac
                    string[] parts = cipherText.Split('|');

                    // Base64 contains no '|', so a well-formed V2 file splits into exactly three
                    // parts: prefix, payload and HMAC.
                    if (parts.Length != 3)
                    {
                        throw new InvalidDataException("Invalid license file format");
                    }

                    var encryptedPayload = parts[1];
                    var receivedHmac = parts[2];

                    // Compute HMAC of the encrypted payload and verify
                    var computedHmac = ComputeLicenseHmac(encryptedPayload, key);
                    // The HMAC covers the base64 text, not the decoded bytes. A mismatch from a
                    // wrong candidate key or an edited payload throws before any decryption.
                    if (receivedHmac != computedHmac)
                    {
                        throw new SecurityException("License file integrity check failed");
                    }

                    // Use the encrypted payload for decryption
                    data = encryptedPayload;
                }
                else
                {
                    // Backward compatibility: raw encrypted data without HMAC wrapper
                    data = cipherText;
                }

                // The V2 payload and the unprefixed format both hold base64 AES ciphertext and
                // share this decryption step.
                byte[] cipherBytes = Convert.FromBase64String(data);

                // The 32-char hex key becomes 32 UTF-8 bytes, which means AES-256. A key of any
                // other byte length would throw on assignment.
                using (Aes aes = Aes.Create())
                {
                    // Use the machine-specific key and IV
                    aes.Key = Encoding.UTF8.GetBytes(key);
                    aes.IV = iv;

                    // Create decryptor and decrypt the data
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                    using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        return srDecrypt.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                throw; // Re-throw to handle in caller
            }
        }
        
        // DPAPI entropy derived from the machine-specific key
        private byte[] CreateLocalLicenseEntropy(string key)
        {
            // Entropy is the SHA-256 of the key plus a fixed suffix, always 32 bytes. Changing the
            // suffix or the key derivation makes existing V3 files unreadable.
            using (var sha256 = SHA256.Create())
            {
                string seed = key + "|Selmelia|LicenseCache|CurrentUser";
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
        }
        
        /// <summary>
        /// Uses a fresh plain client, not the pinned shared one, with a 5-second timeout against a
        /// public website. Any exception or non-2xx status returns false. It says nothing about
        /// whether the license server is reachable.
        /// </summary>
        private async Task<bool> IsInternetAvailable()
        {
            try
            {
                using (var handler = new HttpClientHandler())
                using (var client = new HttpClient(handler))
                {
                    // Much shorter timeout for connectivity check
                    client.Timeout = TimeSpan.FromSeconds(5);
                    
                    // Try to connect to a well-known server
                    var response = await client.GetAsync("https://www.google.com");
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }
        
        private string GenerateStableEncryptionKey()
        {
            // Depends only on the primary machine ID, so the constructor derives the same key on
            // every run while that ID stays the same.
            return GenerateEncryptionKeyFromMachineId(MachineIdentifier.GetMachineId());
        }

        private string GenerateLegacyEncryptionKey()
        {
            // Same derivation as the stable key, but based on the legacy machine ID.
            return GenerateEncryptionKeyFromMachineId(MachineIdentifier.GetLegacyMachineId());
        }

        private string GetAppVersion()
        {
            try
            {
                // File version of the executing assembly
                return Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                    .Cast<AssemblyFileVersionAttribute>()
                    .FirstOrDefault()?.Version ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }
        
        // Computes HMAC-SHA256 of license file data with a key derived from the
        // machine-specific encryption key.
        private string ComputeLicenseHmac(string data, string encryptionKey)
        {
            try
            {
                // The outer key is the SHA-256 of the file key, fixed text and the assembly name.
                // Renaming the assembly therefore changes the HMAC, and existing V2 files fail
                // their integrity check.
                string outerKeyInput = encryptionKey
                    + "_SELMELIA_LICENSE_HMAC_v2_"
                    + "7A8B9C0D1E2F3A4B5C6D7E8F9A0B1C2D"
                    + "_"
                    + Assembly.GetExecutingAssembly().GetName().Name;

                byte[] outerKey;
                using (var sha256 = SHA256.Create())
                {
                    outerKey = sha256.ComputeHash(Encoding.UTF8.GetBytes(outerKeyInput));
                }

                // Compute HMAC-SHA256 of the data using the machine-specific outer key
                using (var hmac = new HMACSHA256(outerKey))
                {
                    byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                    // HMAC-SHA256 gives 32 bytes, so 64 uppercase hex chars, the form that
                    // DecryptString compares against the stored value.
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Returning null makes LoadLicenseFromFile discard the file. Returning an object marked
        /// invalid keeps it, with a message. Example: IsValid true but "k" cannot be decrypted
        /// gives null, while a blank MachineId gives an invalid object.
        /// </summary>
        private LicenseInfo ValidateLoadedLicense(LicenseInfo licenseInfo)
        {
            if (licenseInfo == null)
            {
                return null;
            }
            
            // Ensure required fields are present
            if (string.IsNullOrWhiteSpace(licenseInfo.LicenseType))
            {
                return null;
            }
            
            if (licenseInfo.IsValid && string.IsNullOrWhiteSpace(licenseInfo.GetDeobfuscatedKey()))
            {
                return null;
            }

            if (licenseInfo.IsValid && string.IsNullOrWhiteSpace(licenseInfo.MachineId))
            {
                licenseInfo.IsValid = false;
                licenseInfo.ErrorMessage = "License file is missing machine binding data";
                return licenseInfo;
            }

            if (licenseInfo.IsValid && !licenseInfo.IsLifetime)
            {
                // Only a non-lifetime license needs an expiration. Default(DateTime) is the value
                // JSON leaves when the field was never written.
                if (licenseInfo.ExpirationDate == default(DateTime))
                {
                    licenseInfo.IsValid = false;
                    licenseInfo.ErrorMessage = "License file is missing expiration data";
                    return licenseInfo;
                }
            }
            
            return licenseInfo;
        }
        
        /// <summary>
        /// Keeps at most the first four chars, then "...". Example: "ABCD-1234" gives "ABCD..." and
        /// "AB" gives "AB...". Blank input gives "(empty)".
        /// </summary>
        private static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return "(empty)";
            }

            int prefixLength = Math.Min(4, licenseKey.Length);
            return licenseKey.Substring(0, prefixLength) + "...";
        }
        
        private string GenerateMachineBindingToken(string machineId)
        {
            // Uses the current ID list, so a change in the list or its order changes the token
            // that SaveLicenseToFile writes and that ValidateMachineBindingToken expects.
            return GenerateMachineBindingToken(machineId, MachineIdentifier.GetAllMachineIds());
        }

        /// <summary>
        /// Builds one string and hashes it to 64 uppercase hex chars. Example: machineId "M1" with
        /// IDs "A" and "B" gives "SELMELIA_BINDING_V2_M1_A|B|_8F7E6D5C4B3A2918_" + assembly name +
        /// "_MACHINE_BOUND_LICENSE". ID order matters.
        /// </summary>
        private string GenerateMachineBindingToken(string machineId, IEnumerable<string> machineIds)
        {
            try
            {
                // Create a token that binds the license to this specific machine
                // This prevents the license file from being copied to another machine
                var tokenBuilder = new StringBuilder();
                tokenBuilder.Append("SELMELIA_BINDING_V2_");
                tokenBuilder.Append(machineId);
                tokenBuilder.Append("_");

                // A null ID list counts as empty rather than throwing.
                foreach (var id in machineIds ?? Enumerable.Empty<string>())
                {
                    tokenBuilder.Append(id);
                    tokenBuilder.Append("|");
                }

                tokenBuilder.Append("_8F7E6D5C4B3A2918_");
                tokenBuilder.Append(Assembly.GetExecutingAssembly().GetName().Name);
                tokenBuilder.Append("_MACHINE_BOUND_LICENSE");

                // Hash the token to create a fixed-length binding
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] tokenBytes = Encoding.UTF8.GetBytes(tokenBuilder.ToString());
                    byte[] hashBytes = sha256.ComputeHash(tokenBytes);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                }
            }
            catch (Exception)
            {
                // If anything fails, create a fallback token based on machine ID only
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Reached only if building the main token throws. The fallback never matches a
                    // main-form token, so a file saved with it fails the later binding comparison
                    // unless the fallback is hit again.
                    byte[] fallbackBytes = Encoding.UTF8.GetBytes("FALLBACK_" + machineId);
                    byte[] hashBytes = sha256.ComputeHash(fallbackBytes);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// Hashes "Selmelia_" + ID + "_LicenseKey". A blank ID is replaced by a fixed placeholder
        /// so that a key is still derived.
        /// </summary>
        private string GenerateEncryptionKeyFromMachineId(string machineId)
        {
            if (string.IsNullOrWhiteSpace(machineId))
            {
                machineId = "UNKNOWN_MACHINE";
            }

            string uniqueString = "Selmelia_" + machineId + "_LicenseKey";

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(uniqueString));
                // SHA-256 gives 32 bytes; BitConverter shows them as 95 chars with dashes, 64 hex
                // chars without. Keeping the first 32 gives the 32-char key that DecryptString
                // turns into 32 AES key bytes.
                return BitConverter.ToString(bytes).Replace("-", "").Substring(0, 32);
            }
        }

        /// <summary>
        /// Accepts a token built from the current ID list, or one built from the legacy
        /// compatibility list, in which case it asks for migration. Anything else fails. A missing
        /// token is accepted but flagged for migration.
        /// </summary>
        private bool ValidateMachineBindingToken(LicenseInfo licenseInfo, out bool needsMigration)
        {
            needsMigration = false;

            if (licenseInfo == null || string.IsNullOrWhiteSpace(licenseInfo.MachineBindingToken))
            {
                needsMigration = true;
                return true;
            }

            // Recomputes the token from the stored MachineId and the IDs this machine reports now.
            string computedToken = GenerateMachineBindingToken(licenseInfo.MachineId);
            if (licenseInfo.MachineBindingToken == computedToken)
            {
                return true;
            }

            string legacyToken = GenerateMachineBindingToken(
                licenseInfo.MachineId,
                MachineIdentifier.GetLegacyCompatibilityMachineIds());

            // A match with the legacy form triggers migration, and the re-save in
            // LoadLicenseFromFile replaces it with a token from the current list.
            if (licenseInfo.MachineBindingToken == legacyToken)
            {
                needsMigration = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects every key a file might have been written with: the current key first, then keys
        /// for each current ID, each legacy compatibility ID and the legacy ID. Blank IDs are
        /// skipped, and the HashSet drops duplicates, since several IDs can yield the same key.
        /// </summary>
        private IEnumerable<string> GetCandidateEncryptionKeys()
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);

            void AddKeyForMachineId(string machineId)
            {
                if (!string.IsNullOrWhiteSpace(machineId))
                {
                    keys.Add(GenerateEncryptionKeyFromMachineId(machineId));
                }
            }

            keys.Add(_encryptionKey);

            foreach (var machineId in MachineIdentifier.GetAllMachineIds())
            {
                AddKeyForMachineId(machineId);
            }

            foreach (var machineId in MachineIdentifier.GetLegacyCompatibilityMachineIds())
            {
                AddKeyForMachineId(machineId);
            }

            AddKeyForMachineId(MachineIdentifier.GetLegacyMachineId());

            return keys;
        }

        /// <summary>
        /// Tries the candidates one after another, and the first one whose DecryptString does not
        /// throw wins. The key it used is reported so LoadLicenseFromFile can decide whether to
        /// upgrade the file. Both outputs are null when every candidate fails.
        /// </summary>
        private bool TryDecryptLicensePayload(string encryptedData, out string licenseJson, out string keyUsed)
        {
            foreach (var candidateKey in GetCandidateEncryptionKeys())
            {
                try
                {
                    licenseJson = DecryptString(encryptedData, candidateKey);
                    keyUsed = candidateKey;
                    return true;
                }
                catch (Exception)
                {
                    // Try the next key until one decrypts this file.
                }
            }

            licenseJson = null;
            keyUsed = null;
            return false;
        }
    }
}
