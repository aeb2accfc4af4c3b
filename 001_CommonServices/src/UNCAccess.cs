/*
 * Runs file copies and recursive file listings on network shares under supplied Windows
 * credentials, by impersonating a token from LogonUser on the calling thread. The static CopyFile
 * and GetFileListing each impersonate, do their work, and undo in a finally block. Instance use
 * splits these steps: Login stores the token and context in fields, the instance GetFileListing
 * runs under whatever identity the thread has, and Logout undoes it. LoginState blocks a second
 * Login and makes Logout do nothing when logged out. Win32 failures surface as UNCAccessException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security; 


namespace CommonServices
{ 
   public class UNCAccess
   {
       private const int LOGON32_LOGON_INTERACTIVE = 2;
       private const int LOGON32_LOGON_NETWORK = 3;
       private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
       private const int LOGON32_PROVIDER_DEFAULT = 0;
       private const int LOGON32_PROVIDER_WINNT50 = 3;
       private const int LOGON32_PROVIDER_WINNT40 = 2;
       private const int LOGON32_PROVIDER_WINNT35 = 1;

       /// <summary>
       /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
       /// </summary>
       [DllImport("advapi32.dll", EntryPoint="LogonUser", SetLastError=true)]
       private static extern bool LogonUser(
       string lpszUsername, 
       string lpszDomain, 
       string lpszPassword, 
       int dwLogonType, 
       int dwLogonProvider, 
       ref IntPtr phToken 
       ); 
       
       [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
       private static extern unsafe int FormatMessage(
         int dwFlags, 
         ref IntPtr lpSource,
         int dwMessageId, 
         int dwLanguageId,
         ref String lpBuffer, 
         int nSize,
         IntPtr* Arguments
       );

       [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
       private static extern bool CloseHandle(IntPtr handle);
       
       [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
       public extern static bool DuplicateToken(IntPtr existingTokenHandle, int SECURITY_IMPERSONATION_LEVEL, 
       ref IntPtr duplicateTokenHandle); 

      
       /// <summary>
       /// The caller owns both outputs and must pass them to Undo. If LogonUser fails, the
       /// exception is thrown before impersonation starts, so no Undo is needed.
       /// </summary>
       private static void Impersonate(string Username, string Password, string domain, out IntPtr impersonatedUserToken,
       out WindowsImpersonationContext impersonatedUser)
       {
           // The out parameter must be assigned before it can be passed by ref to LogonUser.
           impersonatedUserToken = IntPtr.Zero;

           // The local identity is unchanged, and the supplied credentials are used only for
           // outbound network access, such as UNC shares.
           if (!LogonUser(Username, domain, Password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, ref impersonatedUserToken))
           {
               TossExceptionWithLastErrorMessage();
           }
               
           // The thread keeps the impersonation after the identity is disposed; Undo ends it.
           using (WindowsIdentity impersonatedUserIdentity = new WindowsIdentity(impersonatedUserToken))
               impersonatedUser = impersonatedUserIdentity.Impersonate();
       }
    
       /// <summary>
       /// Reverts the thread's identity first, then closes the token. If CloseHandle fails, the
       /// exception comes after impersonation has already ended.
       /// </summary>
       private static void Undo(IntPtr impersonatedUserToken, WindowsImpersonationContext impersonatedUser)
       {
           impersonatedUser.Undo(); 
           
           if(!CloseHandle(impersonatedUserToken))
           {
               TossExceptionWithLastErrorMessage();
           }
       }   
    
       public static void CopyFile(string Username, string Password, string domain, string UNCSource, string UNCDest)
       {
           
           IntPtr impersonatedUserToken; 

           WindowsImpersonationContext impersonatedUser; 
  
           Impersonate(Username, Password, domain, out impersonatedUserToken, out impersonatedUser); 
       
           // The copy runs while impersonated, so both paths are opened with the supplied
           // credentials. The finally reverts the identity even when the copy throws.
           try
           {
               CommonFileSystemUtilities.CopyFileNoEx(UNCSource, UNCDest, CommonFileSystemUtilities.FileAttributesAll.HasFlag(FileAttributes.Directory));
           }
           finally
           {
               Undo(impersonatedUserToken, impersonatedUser);
           }
       } 
       
       public static List<FileInfo> GetFileListing(String UNCPath, List<string> fileFilters, String Username, String Password, String domain)
       {
           IntPtr impersonatedUserToken;

           WindowsImpersonationContext impersonatedUser;

           Impersonate(Username, Password, domain, out impersonatedUserToken, out impersonatedUser);

            // The list is created outside the try so it can be returned after Undo. If the listing
            // throws, Undo still runs and the exception propagates with no list returned.
            List<FileInfo> files = new List<FileInfo>();

           try
           {
               FileListingHelper(UNCPath, fileFilters, ref files);
           }
           finally
           {
               Undo(impersonatedUserToken, impersonatedUser);
           }

           return files;
       }

       /// <summary>
       /// Walks depth-first and adds matches to the shared list. Each filter is applied on its own,
       /// so a file matching two filters is added twice: with filters "*.txt" and "a*", a.txt
       /// appears twice. An empty filter list adds nothing, but the directories are still walked.
       /// </summary>
       private static void FileListingHelper(string UNCPath, List<string> fileFilters, ref List<FileInfo> files,
           bool bRecurseSubFolders = true)
       {
           DirectoryInfo dirInfo = new DirectoryInfo(UNCPath);

           foreach (var fileFilter in fileFilters)
           {
               files.AddRange(dirInfo.GetFiles(fileFilter));
           }

           if (bRecurseSubFolders)
           {
               DirectoryInfo[] arSubDirs = dirInfo.GetDirectories();
               foreach (var subDir in arSubDirs)
               {
                   FileListingHelper(subDir.FullName, fileFilters, ref files, bRecurseSubFolders); 
               }
           }
       }

       private enum LoginState
       {
            LoggedOut = 0,
            LoggedIn = 1
       }

       /// <summary>
       /// Becomes LoggedIn only after Impersonate returns, so a failed logon leaves it LoggedOut
       /// and Login can be retried.
       /// </summary>
       private LoginState status = LoginState.LoggedOut;
       IntPtr impersonatedUserToken;
       WindowsImpersonationContext impersonatedUser;

       #region Public Methods

       public void Login(string Username, string Password, string domain)
       {
          if (status == LoginState.LoggedIn)
          {
              throw new UNCAccessException("You are already logged in!"); 
          }

          Impersonate(Username, Password, domain, out impersonatedUserToken, out impersonatedUser); 

          status = LoginState.LoggedIn;
       }

       /// <summary>
       /// Does not check status. The credentials apply only between Login and Logout, and only on
       /// the thread that called Login.
       /// </summary>
       public List<FileInfo> GetFileListing(String UNCPath, List<string> fileFilters, bool bRecurseSubFolders = true)
       {   
       	   List<FileInfo> files = new List<FileInfo>(); 
           
           FileListingHelper(UNCPath, fileFilters, ref files, bRecurseSubFolders); 

		   return files;
       }

       /// <summary>
       /// status is reset only after Undo returns without throwing.
       /// </summary>
       public void Logout()
       {   
          if(status == LoginState.LoggedIn)
          {
              Undo(impersonatedUserToken, impersonatedUser);
              status = LoginState.LoggedOut;
          }  
       }

       #endregion Public Methods
       
       /// <summary>
       /// Asks the system message table for the text of a Win32 code. Language 0 lets FormatMessage
       /// choose the language.
       /// </summary>
       public static unsafe string GetErrorMessage(int errorCode)
       {
           int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
           int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
           int FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
           int FORMAT_MESSAGE_IGNORE_INSERTS  = 0x00000200;

           String msg=""; 
           // IGNORE_INSERTS leaves placeholders such as %1 in the text instead of reading
           // arguments. ALLOCATE_BUFFER has FormatMessage allocate the text, whatever its length.
           int dwFlags = FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_ARGUMENT_ARRAY | FORMAT_MESSAGE_IGNORE_INSERTS; 
           IntPtr lpSource = IntPtr.Zero; 
           IntPtr pArgs = IntPtr.Zero; 
           int size = msg.Length + 1;
           int dwLanguageId = 0;

           int sizeInBytes = FormatMessage(dwFlags, ref lpSource, errorCode, dwLanguageId, ref msg, size, &pArgs);

           // A zero return means FormatMessage produced no text, so msg holds nothing usable.
           if(sizeInBytes == 0)
           {
               throw new UNCAccessException("Failed to format message for error code " + errorCode + ".");
           }

           return msg; 
       }

       /// <summary>
       /// Must run straight after the failing Win32 call, before another call replaces the last
       /// error. The message is the code as decimal text, so a code of 5 gives "5".
       /// </summary>
       private static void TossExceptionWithLastErrorMessage()
       {
           int errorCode = Marshal.GetLastWin32Error();
           string errorMessage = errorCode.ToString();
           throw new UNCAccessException(errorMessage);
       }
      
   }
}
