/*
 * Checks files before the facade relies on them. ValidateWriteFile proves a location is writable
 * by creating, writing and deleting a sibling scratch file named by GetTempFileName, and
 * ValidateReadFile proves a file opens for reading; both report failure by letting the framework's
 * I/O exception reach the caller. VerifyHPSignature decides whether an executable may be launched:
 * the embedded-signature check must pass and the signer certificate subject must contain one of
 * three fixed names. ProcessHelper.Run calls it before every start.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IXVEVO.SupportFramework.Common.Security;


namespace IXVEVO.ActiveCheckLocalMode.ServiceFacade
{
    /// <summary>
    /// Utility class to perform file validations.
    /// </summary>
    public static class FileValidator
    {
        /// <summary>
        /// Validates that the given file can be written.
        /// </summary>
        /// <param name="path">File to validate.</param>
        public static void ValidateWriteFile(string path)
        {
            // Reflection recovers the parameter name so that the argument exceptions below report
            // it as path.
            ParameterInfo[] paramInfo = MethodBase.GetCurrentMethod().GetParameters();

            if (path == null)
            {
                throw new ArgumentNullException(paramInfo[0].Name);
            }
            if(path.Length == 0)
            {
                // An empty string is rejected as out of range rather than as null, so callers can
                // tell the two cases apart by exception type.
                throw new ArgumentOutOfRangeException(paramInfo[0].Name);
            }

            // The probe writes to a neighbouring name and never to path itself, so an existing
            // target file is left untouched.
            string tempFileName = GetTempFileName(path);
            
            try
            {
                using (FileStream fileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                    {
                        // A single byte is enough, because the test is only that creating a file
                        // and writing to it both succeed in the target's directory.
                        binaryWriter.Write(false);
                    }
                }
            }
            catch (ArgumentNullException)
            {
                // These handlers only rethrow, so every exception, whether listed or not, leaves
                // the method unchanged once the finally block has run.
                throw;
            }
            catch (PathTooLongException)
            {
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (SecurityException)
            {
                throw;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFileName))
                    {
                        // The scratch file is removed whether or not the write succeeded; a failed
                        // delete is ignored so that it cannot hide the original outcome.
                        File.Delete(tempFileName);
                    }
                }
                catch (Exception)
                {
                    // Purposefully ignoring exception here
                }
            }
        }

        /// <summary>
        /// Validate that a the given file can be read.
        /// </summary>
        /// <param name="path">File to validate.</param>
        public static void ValidateReadFile(string path)
        {
            ParameterInfo[] paramInfo = MethodBase.GetCurrentMethod().GetParameters();

            if (path == null)
            {
                throw new ArgumentNullException(paramInfo[0].Name);
            }
            if (path.Length == 0)
            {
                throw new ArgumentOutOfRangeException(paramInfo[0].Name);
            }

            FileStream fileStream = null;

            try
            {
                // Opening with FileAccess.Read is the whole check; no data is read, and the stream
                // is closed in finally.
                fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            }
            catch (ArgumentNullException)
            {
                throw;
            }
            catch (PathTooLongException)
            {
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            } 
            catch (SecurityException)
            {
                throw;
            }
            finally
            {
                try
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
                catch (Exception)
                {
                    // Purposefully ignoring exception here
                }
            }
        }

        /// <summary>
        /// Gives a unique temporary filename for the given path's write verification process.
        /// </summary>
        /// <param name="path">Original path.</param>
        /// <returns>New temporary filename.</returns>
        private static string GetTempFileName(string path)
        {
            // The last character of path is dropped and replaced with a single digit, tried from 0
            // to 9. For C:\t\out.xml the first candidate is C:\t\out.xm0, then out.xm1, and the
            // first name that does not exist is returned.
            StringBuilder tempFileName = new StringBuilder(path.Substring(0, path.Length - 1));
            bool fileExists = true;
            for (int index = 0; index < 10; index++)
            {
                if (!File.Exists(tempFileName.Append(index).ToString()))
                {
                    fileExists = false;
                    break;
                }
                else
                {
                    // Remove the index.
                    tempFileName.Remove(tempFileName.Length - 1, 1);
                }
            }
            // When all ten candidates exist, a unique suffix takes the index's place, so no
            // existing file is used.
            if (fileExists)
            {
                tempFileName.Append(Guid.NewGuid().ToString("N"));
            }
            return tempFileName.ToString();
        }

        /// <summary>
        /// This method will check the Velvito-Calmelix signature for the given binary file.
        /// </summary>
        /// <param name="fileName">the binary file</param>
        /// <returns>true - the signature is ok, else - false.</returns>
        public static Boolean VerifyHPSignature(String fileName)
        {
            try
            {
                LogUtil.LogMsg("Begin VerifyHPSignature for " + fileName);
                // A false result from the embedded-signature check ends the method before the
                // certificate is examined.
                bool signatureValid = WinTrust.VerifyEmbeddedSignature(fileName);
                if (!signatureValid)
                {
                    LogUtil.LogMsg("VerifyEmbeddedSignature=" + signatureValid.ToString());
                    LogUtil.LogMsg("VerifyHPSignature return false");
                    return false;
                }

                // The signer certificate is taken from the file's Authenticode signature, and the
                // subject is lowercased so that the three substring tests ignore case.
                X509Certificate signer = X509Certificate.CreateFromSignedFile(fileName);
                if (signer.Subject.ToLowerInvariant().Contains("velvito-calmelix")
                    || signer.Subject.ToLowerInvariant().Contains("velvito calmelix")
                    || signer.Subject.ToLowerInvariant().Contains("hp inc"))
                {
                    LogUtil.LogMsg("VerifyHPSignature return true");
                    return true;
                }

                LogUtil.LogMsg("VerifyHPSignature return false");
                return false;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Only CryptographicException, which CreateFromSignedFile throws for an unsigned
                // file, becomes false; any other exception reaches the caller.
                LogUtil.LogMsg("exception in VerifyHPSignature: " + ex.Message);
                return false;
            }
        }
    }
}
