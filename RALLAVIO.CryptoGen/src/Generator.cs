/*
 * A command-line tool that reads its first argument as a command and then either writes key files,
 * encrypts or decrypts text, or signs text and checks signatures. Main lowercases the command and
 * passes the whole argument array to one handler, so every handler counts the command itself in
 * args.Length. Each working handler builds a provider, loads its key material through a KeyFile
 * bound to that provider, and wraps it in a Cryptographer or NotaryPublic that prints the result.
 * The encrypt, decrypt, sign and verify commands read a key file, so the key command normally runs
 * first. Any exception from a handler is caught in Main and only its message is printed.
 */
using System;
using RALLAVIO.Security.Cryptography;
using RALLAVIO.Security.Cryptography.Symmetric;
using RALLAVIO.Security.Cryptography.Asymmetric;
using RALLAVIO.Security.Cryptography.DigitalSignature;

namespace RALLAVIO.Security.Cryptography
{
    class Generator
    {
        #region main command interpreter function [STAThread]

        /// <summary>
        /// main that will interpret the command line
        /// arguments and do some work for us
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // With no arguments there is no command to route, so the usage text is shown.
            if (args.Length == 0)
            {
                Usage();
                return;
            }
            // The help check is a substring match, so any first argument containing "help", such
            // as "--help", shows usage instead of being treated as a command.
            if (args[0].ToLower() == "-h" || args[0].ToLower().IndexOf("help") >= 0)
            {
                Usage();
                return;
            }
            // File access, key loading and Base64 decoding can all throw. Printing only the
            // message means the process ends normally with no stack trace.
            try // to control exceptions for out output
            {
                // Commands are matched after ToLower, so "KEY" and "Key" both reach CreateKey.
                switch(args[0].ToLower())
                {
                    case "key":
                        CreateKey(args);
                        break;
                    case "encrypt":
                        Encrypt(args);
                        break;
                    case "decrypt":
                        Decrypt(args);
                        break;
                    case "sign":
                        Sign(args);
                        break;
                    case "verify":
                        Verify(args);
                        break;
                    default:
                        Console.WriteLine("Invalid command.");
                        Usage();
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        #endregion

        #region Usage

        /// <summary>
        /// Show the Usage for the function call
        /// </summary>
        protected static void Usage()
        {
            Console.WriteLine("\nRALLAVIO.CryptoGen.exe <command> [<args>]\n");
            Console.WriteLine("    Commands:");
            Console.WriteLine("        key - create key file, \n" +
                "            arguments: <file name base> <algorithm: rij, rsa, dsa> \n" +
                "                [symmetric only: <init vector (16 bytes)> <key (32 bytes)>]");
            Console.WriteLine("        encrypt - encrypt and print base 64 text, \n" + 
                "            argumens: <key file> <algorithm: rij, rsa> <plain text> \n" +
                "                (text with spaces can be put in quotes)");
            Console.WriteLine("        decrypt - decrypt and print plain text,\n" +
                "            argumens: <key file> <algorithm: rij, rsa> <base 64 text> \n" +
                "                (text with spaces can be put in quotes)");
            Console.WriteLine("        sign - create hash, sign and print base 64 signed hash, \n" +
                "            argumens: <key file> <algorithm: dsa> <plain text> \n" +
                "                (text with spaces can be put in quotes)");
            Console.WriteLine("        verify - create hash, sign and compare with provided signed hash,\n" +
                "            argumens: <key file> <algorithm: dsa> <plain text> \n" +
                "                       <base 64 signature>\n" +
                "                (text with spaces can be put in quotes)");
        }

        #endregion

        #region CreateKey 

        /// <summary>
        /// Creates a new key of the specified algorithm type.
        /// </summary>
        protected static void CreateKey(string[] args)
        {
            // Main has already rejected an empty array, so this branch matters only for other
            // callers.
            if (args.Length == 0) // Usage by default
            {
                Usage();
                return;
            }
            if (args.Length == 1)
            {
                Console.WriteLine("Missing file name and algorithm name.");
                Usage();
                return;
            }
            if (args.Length == 2)
            {
                Console.WriteLine("Missing algorithm name");
                Usage();
                return;
            }
            // Three arguments are "key", a file name base and an algorithm. An algorithm other
            // than the three listed here falls through every test and returns without any output.
            if (args.Length == 3)
            {
                if (args[2].ToLower() == "rij")
                {
                    // The Rijndael key is written to the base name plus ".key", for example "app"
                    // becomes "app.key".
                    RijndaelProvider provider = 
                        new RijndaelProvider();
                    KeyFile keyFile = new KeyFile(args[1] + ".key", provider);
                    keyFile.Save();
                    return;
                }
                if (args[2].ToLower() == "rsa")
                {
                    RsaProvider provider = new RsaProvider();
                    // The order matters here. The private part is written first to ".keys", then
                    // hidden so that the same provider writes only its public part to ".pubkey".
                    // Both files therefore describe one key pair, for example "alice.keys" and
                    // "alice.pubkey".
                    provider.HidePrivateKey = false;
                    KeyFile keyFile = new KeyFile(args[1] + ".keys", provider);
                    keyFile.Save();
                    provider.HidePrivateKey = true;
                    keyFile = new KeyFile(args[1] + ".pubkey", provider);
                    keyFile.Save();
                    return;
                }
                if (args[2].ToLower() == "dsa")
                {
                    // DSA follows the same two-file pattern as RSA, so a signer keeps ".keys" and
                    // a verifier can be given ".pubkey".
                    DsaProvider provider = new DsaProvider();
                    provider.HidePrivateKey = false;
                    KeyFile keyFile = new KeyFile(args[1] + ".keys", provider);
                    keyFile.Save();
                    provider.HidePrivateKey = true;
                    keyFile = new KeyFile(args[1] + ".pubkey", provider);
                    keyFile.Save();
                    return;
                }
            }
            else if (args.Length == 5)
            {
                if (args[2].ToLower() == "rij")
                {
                    RijndaelProvider provider = 
                        new RijndaelProvider(args[3], args[4]);
                    KeyFile keyFile = new KeyFile(args[1] + ".key", provider);
                    keyFile.Save();
                    return;
                }
                // RSA and DSA generate their own key pairs, so supplying an IV and key with them
                // is rejected.
                Console.WriteLine("Specified provider cannot have init vector and key arguments");
                Usage();
            }
            else
            {
                Console.WriteLine("Invalid syntax.");
                Usage();
            }
        }

        #endregion

        #region Encrypt

        /// <summary>
        /// Encrypts the specified text to Base64 encoded encrypted text.
        /// </summary>
        protected static void Encrypt(string[] args)
        {
            // The expected arguments are "encrypt", the full key file name with its extension, the
            // algorithm and the text. Unlike the key command, no extension is added here.
            if (args.Length == 4)
            {
                ICryptoProvider provider;
                // Only "rij" selects Rijndael. Any other value, including "dsa" or a typo, falls
                // through to RSA.
                if (args[2].ToLower() == "rij")
                {
                    provider = 
                        new RijndaelProvider();
                }
                else
                {
                    provider = 
                        new RsaProvider();
                }
                // Load runs on the KeyFile bound to this provider before the Cryptographer is
                // used, so the key from the file is in place for encryption.
                KeyFile keyFile = new KeyFile(args[1], provider);
                keyFile.Load();
                Cryptographer cryptographer = 
                    new Cryptographer(provider);
                // The ciphertext is printed as Base64, which is the form that Decrypt expects as
                // its fourth argument.
                string base64Encrypted = 
                    cryptographer.EncryptToBase64Text(args[3]);
                Console.WriteLine(base64Encrypted);
                return;
            }
            Console.WriteLine("Invalid syntax.");
            Usage();
        }

        #endregion

        #region Decrypt

        /// <summary>
        /// Decrypts the specified Base64 encoded encrypted text to plain text.
        /// </summary>
        protected static void Decrypt(string[] args)
        {
            // The arguments mirror Encrypt, but the last one is the Base64 text produced by the
            // encrypt command.
            if (args.Length == 4)
            {
                ICryptoProvider provider;
                // As in Encrypt, any algorithm other than "rij" is treated as RSA.
                if (args[2].ToLower() == "rij")
                {
                    provider = 
                        new RijndaelProvider();
                }
                else
                {
                    provider = 
                        new RsaProvider();
                }
                KeyFile keyFile = new KeyFile(args[1], provider);
                keyFile.Load();
                Cryptographer cryptographer = 
                    new Cryptographer(provider);
                // The decrypted bytes are turned into text as UTF-8.
                string plainText = 
                    cryptographer.DecryptToUtf8Text(args[3]);
                Console.WriteLine(plainText);
                return;
            }
            Console.WriteLine("Invalid syntax.");
            Usage();
        }

        #endregion

        #region Sign

        /// <summary>
        /// Expects "sign", key file, algorithm and text. The algorithm argument is never read, and
        /// DSA is always used.
        /// </summary>
        protected static void Sign(string[] args)
        {
            if (args.Length == 4)
            {
                IDigitalSignatureProvider provider;
            
                provider = new DsaProvider();
                
                // KeyFile takes an ICryptoProvider, so the signature interface is cast back. If
                // DsaProvider did not implement both interfaces, the resulting
                // InvalidCastException would be reported by Main.
                KeyFile keyFile = new KeyFile(args[1], (ICryptoProvider)provider);
                keyFile.Load();
                NotaryPublic notary = new NotaryPublic(provider);
                // get the Base64 Text
                string base64Signed = 
                    notary.GetBase64Signature(args[3]);
                Console.WriteLine(base64Signed);
                return;
            }
            Console.WriteLine("Invalid syntax.");
            Usage();
            
        }

        #endregion

        #region Verify

        /// <summary>
        /// Expects five arguments: "verify", key file, algorithm (ignored, DSA is always used),
        /// plain text, and the Base64 signature produced by sign.
        /// </summary>
        protected static void Verify(string[] args)
        {
            if (args.Length == 5)
            {
                IDigitalSignatureProvider provider;
            
                provider = new DsaProvider();
                
                KeyFile keyFile = new KeyFile(args[1], (ICryptoProvider)provider);
                keyFile.Load();
                NotaryPublic notary = new NotaryPublic(provider);
                // args[3] is the original text and args[4] the Base64 signature. A mismatch is
                // reported through the boolean result rather than an exception, so both outcomes
                // print a line.
                if (notary.VerifyBase64(args[3], args[4]))
                {
                    Console.WriteLine("VERIFIED: Signatures match.");
                }
                else
                {
                    Console.WriteLine("FAILED: Signatures do not match.");
                }
                return;
            }
            Console.WriteLine("Invalid syntax.");
            Usage();
            
        }

        #endregion
    }
}
