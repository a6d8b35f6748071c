/*
 * Lists the packaged Store apps installed for the machine's users and prints them on standard
 * output as one JSON object. When Main gets the argument "GetStoreApps", it builds a ten-column
 * table and collects user SIDs, from WMI logon sessions first and from HKEY_USERS if none are
 * found. It asks PackageManager for each user's packages and passes each package to
 * FetchStorePKGDetails, which reads the app's display name and vendor from per-user class hives
 * through WMI StdRegProv and adds a row. Each registry call runs on its own thread with a
 * five-second limit. The rows are then deduplicated by package full name and serialized by hand.
 */
using System;
using System.Text;
using Windows.Management.Deployment;
using Windows.ApplicationModel;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management;
using System.Linq;

class LANRATIAWinStoreApps {

    /// <summary>
    /// SHLoadIndirectString turns an indirect resource reference such as "@{...}" into its text and
    /// returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, BestFitMapping = false,
    ThrowOnUnmappableChar = true)]
    static extern int SHLoadIndirectString(string pszSource,
    StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

    /// <summary>
    /// Removes every row whose colName value matches one seen earlier, so the first occurrence is
    /// kept; for keys A, B, A the third row goes. Duplicates are gathered in a separate list first
    /// because removing rows while enumerating dTable.Rows would break the enumeration. The same
    /// table is changed and returned.
    /// </summary>
    private static DataTable ClearDuplication(string colName, DataTable dTable) {
        Hashtable hashtable = new Hashtable();
        ArrayList arrayList = new ArrayList();

        foreach (DataRow row in dTable.Rows) {
            if (hashtable.Contains(row[colName])) {
                arrayList.Add(row);
            }
            else {
                // The hashtable serves only as a set, so the stored value is never read.
                hashtable.Add(row[colName], string.Empty);
            }
        }

        foreach (DataRow row in arrayList) {
            dTable.Rows.Remove(row);
        }

        return dTable;
    }

    /// <summary>
    /// Builds a JSON array with one object per row and one member per column, in column order. It
    /// returns null when the table has no rows, and Main turns that into "[]".
    /// </summary>
    private static string StoreAppsDataToJson(DataTable dt) {
        DataSet ds = new DataSet();
        // Merging copies the table into a DataSet, and the rest of the method reads it as
        // ds.Tables[0].
        ds.Merge(dt);

        StringBuilder JsonString = new StringBuilder();
        JsonString.Append("[");

        if (ds != null && ds.Tables[0].Rows.Count > 0) {

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++) {
                JsonString.Append("{");
                for (int j = 0; j < ds.Tables[0].Columns.Count; j++) {
                    string jsonCell = ds.Tables[0].Rows[i][j].ToString();
                    jsonCell = jsonCell.Trim();
                    
                    // Backslashes are doubled before quotes are escaped, because the reverse order
                    // would also double the backslash just added before each quote; for example
                    // C:\a"b becomes C:\\a\"b.
                    if(jsonCell.Contains("\\")) {
                        jsonCell = jsonCell.Replace("\\","\\\\");
                    }

                    if(jsonCell.Contains("\"")) {
                        jsonCell = jsonCell.Replace("\"", "\\\"");
                    }

                    // Control characters may not stand raw in a JSON string, so each one is
                    // written as a \u escape.
                    if(jsonCell.Any(char.IsControl)) {
                        jsonCell = string.Concat(jsonCell.Select(c => char.IsControl(c) ? "\\u" + ((int)c).ToString("x4") : c.ToString()));
                    }

                    // Every member except the last gets a trailing comma, so each object closes
                    // without a dangling comma.
                    if (j < ds.Tables[0].Columns.Count - 1)
                    {

                        // source and status are int columns, so they are written without quotes
                        // and come out as JSON numbers, as in "status":1.
                        if (ds.Tables[0].Columns[j].ColumnName.Equals("source") || ds.Tables[0].Columns[j].ColumnName.Equals("status"))
                        {
                            JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName + "\":" + jsonCell + ",");
                        }
                        else
                        {
                            JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName + "\":\"" + jsonCell + "\",");
                        }
                    }
                    else if (j == ds.Tables[0].Columns.Count - 1)
                    {
                        if (ds.Tables[0].Columns[j].ColumnName.Equals("source") || ds.Tables[0].Columns[j].ColumnName.Equals("status"))
                        {
                            JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName + "\":" + jsonCell);
                        }
                        else
                        {
                            JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName + "\":\"" + jsonCell + "\"");
                        }
                    }
                }
                // Objects are separated by commas, and the last one is not followed by a comma.
                if (i == ds.Tables[0].Rows.Count - 1)
                {
                    JsonString.Append("}");
                }
                else
                {
                    JsonString.Append("},");
                }
            }
        }
        else {
            return null;
        }

        JsonString.Append("]");
        return JsonString.ToString();
    }

    private static string FetchStorePKGDetailsForUsers(PackageManager packageManager, Package package) {
        var users = packageManager.FindUsers(package.Id.FullName);
        string usersList = "";
        
        foreach (var user in users) {
            if(!usersList.Equals("")) {
                usersList += " and ";
            }
            usersList += ConvertUserSIDToAccountName(user.UserSecurityId);
        }

        return usersList;
    }

    /// <summary>
    /// Gives the DOMAIN\name form of a SID string, or the input SID unchanged when it maps to no
    /// account. A malformed SID string throws from the constructor, which sits outside the try.
    /// </summary>
    static string ConvertUserSIDToAccountName(string sidString)
    {
        System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(sidString);
        try
        {
            return sid.Translate(typeof(System.Security.Principal.NTAccount)).ToString();
        }
        catch (System.Security.Principal.IdentityNotMappedException)
        {
            return sidString;
        }
    }

    /// <summary>
    /// Reads the WMI Win32_LoggedOnUser associations, takes Domain and Name from each Antecedent
    /// reference, skips the built-in service accounts and translates the rest to SIDs. Failures in
    /// the query, in a single entry or in a translation are all swallowed, so the list may be
    /// empty, and Main then uses the registry instead.
    /// </summary>
    static List<string> GetLoggedInUserSIDs()
    {
        List<string> userSIDs = new List<string>();
        try
        {
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LoggedOnUser");
            using ManagementObjectCollection loggedOnUsers = searcher.Get();
            foreach (ManagementObject obj in loggedOnUsers)
            {
                try
                {
                    string antecedent = obj["Antecedent"].ToString();
                    string domain = "";
                    string name = "";
                    
                    // Antecedent is an object path such as Win32_Account.Domain="X",Name="Y". The
                    // segment holding "Domain=" is split on '=' and unquoted to give X, and the
                    // Name segment gives Y the same way.
                    foreach (string part in antecedent.Split(','))
                    {
                        if (part.Contains("Domain="))
                        {
                            domain = part.Split('=')[1].Trim('"');
                        }
                        else if (part.Contains("Name="))
                        {
                            name = part.Split('=')[1].Trim('"');
                        }
                    }

                    // The names are compared exactly and case-sensitively, so only these three
                    // spellings are filtered out.
                    if (!string.IsNullOrEmpty(name) && 
                        !name.Equals("SYSTEM") && 
                        !name.Equals("LOCAL SERVICE") && 
                        !name.Equals("NETWORK SERVICE"))
                    {
                        try
                        {
                            // Translate throws for accounts that cannot be mapped, and the empty
                            // catch drops that entry.
                            System.Security.Principal.SecurityIdentifier sid = 
                                (System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(domain, name)
                                .Translate(typeof(System.Security.Principal.SecurityIdentifier));
                            
                            string sidString = sid.ToString();
                            // One user can appear once per logon session, so each SID is kept only
                            // once.
                            if (!userSIDs.Contains(sidString))
                            {
                                userSIDs.Add(sidString);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return userSIDs;
    }

    /// <summary>
    /// Used when no logged-on SIDs are found: it takes HKEY_USERS subkeys whose names start with
    /// the account prefix S-1-5-21 and skips the "_Classes" hives. It returns an empty list on
    /// failure.
    /// </summary>
    static List<string> GetUserSIDsFromRegistry()
    {
        List<string> userSIDs = new List<string>();
        try
        {
            string[] subkeys = Microsoft.Win32.Registry.Users.GetSubKeyNames();
            foreach (string subkey in subkeys)
            {
                if (subkey.StartsWith("S-1-5-21") && 
                    !subkey.Contains("_Classes") &&
                    !userSIDs.Contains(subkey))
                {
                    userSIDs.Add(subkey);
                }
            }
        }
        catch
        {
        }
        return userSIDs;
    }

    private static void FetchStorePKGDetails(Package package, DataTable dt, ManagementClass registry, string[] userSubkeys) {
        string fullName = "";
        string versionCode = "";
        string installLocation = "";
        string virtualSpace = "";

        try {
            fullName = package.Id.FullName.ToString();
        }
        catch (Exception) {
            return;
        }

        try {
            // The version is Major.Minor.Build.Revision, for example 1.2.3.0.
            versionCode = package.Id.Version.Major.ToString() + "." + package.Id.Version.Minor.ToString() + "." + package.Id.Version.Build.ToString() + "." + package.Id.Version.Revision.ToString();
        }
        catch (Exception) {
            versionCode = "0.0.0.0";
        }

        try
        {
            installLocation = package.InstalledLocation.Path.ToString();
        }
        catch (Exception)
        {
            installLocation = "--";
        }

        try {
            string[] nameParts = fullName.Split('_');
            int i = 0;
            foreach (string partOfPKG in nameParts) {
                if (i == 2) {
                    virtualSpace = "X64";
                    if (partOfPKG.Equals("x86")) {
                        virtualSpace = "X86";
                    }
                }
                i++;
            }
        }
        catch (Exception)
        {
            virtualSpace = "X64";
        }

        foreach (string item in userSubkeys) {
            // Only per-user class hives are read; .DEFAULT and the LocalSystem SID S-1-5-18 are
            // skipped.
            if (!item.Equals(".DEFAULT") && item.Contains("Classes") && !item.Equals("S-1-5-18")) {
                string softwareName = "";
                string manufacturerName = "";
                bool success = false;

                try {
                    // The subkeys of this key are the app's activatable classes registered for the
                    // launch contract, and each may carry Vendor and DisplayName values.
                    string extensionsPath = item + "\\Extensions\\ContractId\\Windows.Launch\\PackageId\\" + fullName + "\\ActivatableClassId";
                    
                    ManagementBaseObject inParams = registry.GetMethodParameters("EnumKey");
                    // 0x80000003 is the HKEY_USERS root constant that StdRegProv expects.
                    inParams["hDefKey"] = 0x80000003;
                    inParams["sSubKeyName"] = extensionsPath;
                    
                    ManagementBaseObject outParams = null;
                    bool completed = false;
                    
                    // The WMI call runs on a background thread that is waited on for at most five
                    // seconds. On timeout the hive is skipped and the thread is left running, and
                    // because it is a background thread it does not keep the process alive.
                    // outParams and completed are read only after a successful Join.
                    var enumThread = new System.Threading.Thread(() => {
                        try {
                            outParams = registry.InvokeMethod("EnumKey", inParams, null);
                            completed = true;
                        }
                        catch { }
                    });
                    enumThread.IsBackground = true;
                    enumThread.Start();
                    
                    if (!enumThread.Join(TimeSpan.FromSeconds(5))) {
                        continue;
                    }
                    
                    if (!completed || outParams == null) {
                        continue;
                    }
                    
                    // sNames is null when the key does not exist in this hive.
                    string[] subKeyNames = outParams["sNames"] as string[];
                    
                    if (subKeyNames == null) {
                        continue;
                    }
                        
                        // A later subkey overwrites the vendor or name whenever its read returns a
                        // value, so the last readable value wins. success becomes true once any
                        // subkey finishes both lookups without throwing, even if no value was
                        // found.
                        foreach (string subKey in subKeyNames) {
                            try {
                                ManagementBaseObject vendorParams = registry.GetMethodParameters("GetStringValue");
                                vendorParams["hDefKey"] = 0x80000003;
                                vendorParams["sSubKeyName"] = extensionsPath + "\\" + subKey;
                                vendorParams["sValueName"] = "Vendor";
                                
                                ManagementBaseObject vendorResult = null;
                                var vendorThread = new System.Threading.Thread(() => {
                                    try {
                                        vendorResult = registry.InvokeMethod("GetStringValue", vendorParams, null);
                                    }
                                    catch { }
                                });
                                vendorThread.IsBackground = true;
                                vendorThread.Start();
                                
                                // If the read times out or finds no value, manufacturerName keeps
                                // its earlier value.
                                if (vendorThread.Join(TimeSpan.FromSeconds(5))) {
                                    if (vendorResult != null && vendorResult.Properties["sValue"] != null && vendorResult.Properties["sValue"].Value != null) {
                                        manufacturerName = vendorResult.Properties["sValue"].Value.ToString();
                                    }
                                }
                                
                                ManagementBaseObject nameParams = registry.GetMethodParameters("GetStringValue");
                                nameParams["hDefKey"] = 0x80000003;
                                nameParams["sSubKeyName"] = extensionsPath + "\\" + subKey;
                                nameParams["sValueName"] = "DisplayName";
                                
                                ManagementBaseObject nameResult = null;
                                var nameThread = new System.Threading.Thread(() => {
                                    try {
                                        nameResult = registry.InvokeMethod("GetStringValue", nameParams, null);
                                    }
                                    catch { }
                                });
                                nameThread.IsBackground = true;
                                nameThread.Start();
                                
                                if (nameThread.Join(TimeSpan.FromSeconds(5))) {
                                    if (nameResult != null && nameResult.Properties["sValue"] != null && nameResult.Properties["sValue"].Value != null) {
                                        softwareName = nameResult.Properties["sValue"].Value.ToString();
                                    }
                                }
                                
                                success = true;
                            }
                            catch { }
                        }
                }
                catch {
                    continue;
                }
                
                if (success) {
                    try {
                        // An empty name, or one that is still an "@{" reference, is derived from
                        // the first field of the full name. "Microsoft.Windows.Photos" gives
                        // Photos, "Microsoft.BingNews" gives BingNews, and any other name is used
                        // whole.
                        if (string.IsNullOrEmpty(softwareName) || softwareName.Contains("@{")) {
                            string[] nameParts = fullName.Split('_');
                            int i = 0;
                            foreach (string partOfPKG in nameParts) {
                                if (i == 0) {
                                    if (partOfPKG.ToLower().StartsWith("microsoft.windows.")) {
                                        string[] parts = partOfPKG.Split('.');
                                        softwareName = parts.Length > 2 ? parts[2] : partOfPKG;
                                        break;
                                    } else if (partOfPKG.ToLower().StartsWith("windows.") || partOfPKG.ToLower().StartsWith("microsoft.")) {
                                        string[] parts = partOfPKG.Split('.');
                                        softwareName = parts.Length > 1 ? parts[1] : partOfPKG;
                                        break;
                                    } else {
                                        softwareName = partOfPKG;
                                        break;
                                    }
                                }
                                i++;
                            }
                        }
                    } catch {
                        softwareName = fullName;
                    }
                    
                    try {
                        // A vendor given as an "@{" reference is resolved into a 1024-character
                        // buffer, and the raw reference is kept when the HRESULT is not 0.
                        if (!string.IsNullOrEmpty(manufacturerName) && manufacturerName.Contains("@{")) {
                            StringBuilder lpBuffer = new StringBuilder(1024);
                            int result = SHLoadIndirectString(manufacturerName, lpBuffer, lpBuffer.Capacity, IntPtr.Zero);
                            if (result == 0) {
                                manufacturerName = lpBuffer.ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(softwareName) && softwareName.Contains("@{")) {
                            StringBuilder lpBuffer = new StringBuilder(1024);
                            int result = SHLoadIndirectString(softwareName, lpBuffer, lpBuffer.Capacity, IntPtr.Zero);
                            if (result == 0) {
                                softwareName = lpBuffer.ToString();
                            }
                        }
                    } catch { }
                    
                    try {
                        // The indexes must match the column order set in Main. status is 1, source
                        // is 2, both version columns get the same string and uninstallString is
                        // "--".
                        DataRow row = dt.NewRow();
                        row[0] = string.IsNullOrEmpty(softwareName) ? "--" : softwareName;
                        row[1] = fullName;
                        row[2] = 1;
                        row[3] = versionCode;
                        row[4] = 2;
                        row[5] = versionCode;
                        row[6] = virtualSpace;
                        row[7] = "--";
                        row[8] = installLocation;
                        row[9] = string.IsNullOrEmpty(manufacturerName) ? "--" : manufacturerName;
                        dt.Rows.Add(row);
                    } catch { }
                    
                    // Stops after the first hive that succeeded. Main calls this once per user, so
                    // the same package can be added again, and ClearDuplication removes those
                    // copies later.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Does work only when the first argument is "GetStoreApps"; otherwise it prints nothing and
    /// returns 0. Failures for one user or one package are swallowed, and any other exception
    /// prints a message and returns 1.
    /// </summary>
    public static int Main(string[] args) {
        PackageManager packageManager = new PackageManager();

        try
        {
            if (args.Length != 0 && args[0].Equals("GetStoreApps"))
            {
                DataTable storeAppsTable = new DataTable();
                storeAppsTable.Columns.Add("softwareName", typeof(string));
                storeAppsTable.Columns.Add("uniqueIdentifier", typeof(string));
                storeAppsTable.Columns.Add("status", typeof(int));
                storeAppsTable.Columns.Add("versionName", typeof(string));
                storeAppsTable.Columns.Add("source", typeof(int));
                storeAppsTable.Columns.Add("versionCode", typeof(string));
                storeAppsTable.Columns.Add("virtualSpace", typeof(string));
                storeAppsTable.Columns.Add("uninstallString", typeof(string));
                storeAppsTable.Columns.Add("softwareLocation", typeof(string));
                storeAppsTable.Columns.Add("manufacturerName", typeof(string));
                
                List<string> loggedInSIDs = GetLoggedInUserSIDs();
                // No logged-on SIDs were found, so the account hives in HKEY_USERS are used
                // instead.
                if (loggedInSIDs.Count == 0)
                {
                    loggedInSIDs = GetUserSIDsFromRegistry();
                }
                
                // One StdRegProv instance on the local root\CIMV2 namespace is shared by every
                // package lookup and disposed after the loop.
                ManagementClass registry = new ManagementClass(new ManagementScope("\\\\.\\root\\CIMV2"), new ManagementPath("StdRegProv"), null);
                // The HKEY_USERS names are read once here and passed unchanged to every
                // FetchStorePKGDetails call.
                string[] userSubkeys = Microsoft.Win32.Registry.Users.GetSubKeyNames();
                
                foreach (string userSID in loggedInSIDs)
                {
                    try
                    {
                        // A failure for one user, such as a denied query, is swallowed so that the
                        // packages of other users are still listed.
                        var packages = packageManager.FindPackagesForUser(userSID);
                        foreach (var package in packages)
                        {
                            try
                            {
                                FetchStorePKGDetails(package, storeAppsTable, registry, userSubkeys);
                            }
                            catch {}
                        }
                    }
                    catch {}
                }
                
                registry.Dispose();
                
                // uniqueIdentifier holds the package full name, so a package found for several
                // users ends up as a single entry.
                string App_result_json = StoreAppsDataToJson(ClearDuplication("uniqueIdentifier", storeAppsTable));
                if(App_result_json == null) App_result_json = "[]";
                // Writes {"STOREAPPS":[...]} followed by a NUL character, then the newline that
                // WriteLine adds.
                Console.WriteLine("{\"STOREAPPS\":" + App_result_json + "}\0");
            }
        }
        catch (UnauthorizedAccessException) {
            Console.WriteLine("WinStoreApps Exception Accessing \n");
            return 1;
        }
        catch (Exception) {
            Console.WriteLine("WinStoreApps exception \n");
            return 1;
        }
                   
        return 0;
    }
}
