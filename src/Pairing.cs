/*
 * Holds the shared secret behind every HMAC proof. Pair mode reads the base64 token the host
 * delivered and writes a JSON secret file bound to one VM and one user SID: the key is sealed with
 * machine-scope DPAPI, with the binding as entropy, so both serve (the GUI user) and serve-network
 * (LocalSystem) can open it, while the file's own ACL lets only SYSTEM and Administrators change
 * it and only the bound user read it. Load refuses a file bound elsewhere or one that others may
 * write. PrivateFile is the ACL check shared with the profile and tool receipts.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Nodes;
namespace Cage.GuestClipboard;

internal static class Pairing
{
    static readonly string[] Trusted=["S-1-5-18","S-1-5-32-544"];
    const FileSystemRights Writes=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.WriteAttributes
        |FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;

    internal static void Protect(string tokenFile,string outputFile,Guid vm,string sid)
    {
        var key=Convert.FromBase64String(File.ReadAllText(tokenFile).Trim());
        try
        {
            if(key.Length<32)throw new InvalidDataException("pairing_token_invalid");
            var sealedKey=ProtectedData.Protect(key,Entropy(vm,sid),DataProtectionScope.LocalMachine);
            var data=Protocol.Utf8.GetBytes(new JsonObject{["version"]=1,["vm_id"]=vm.ToString("D"),["sid"]=sid,["secret"]=Convert.ToBase64String(sealedKey)}.ToJsonString());
            var security=new FileSecurity();security.SetAccessRuleProtection(true,false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
            foreach(var trusted in Trusted)security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(trusted),FileSystemRights.FullControl,AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),FileSystemRights.Read,AccessControlType.Allow));
            // The descriptor only applies to a file being created, so an older file goes first.
            File.Delete(outputFile);
            using(var output=new FileInfo(outputFile).Create(FileMode.CreateNew,FileSystemRights.Write,FileShare.None,4096,FileOptions.WriteThrough,security))output.Write(data);
        }
        finally{CryptographicOperations.ZeroMemory(key);}
    }
    /// <summary>
    /// Returns the key bound to vm and sid; the caller zeroes it. With consume set, the file is
    /// deleted once read.
    /// </summary>
    internal static byte[] Load(string path,Guid vm,string sid,bool consume)
    {
        PrivateFile(path);
        var value=JsonNode.Parse(File.ReadAllBytes(path))as JsonObject;
        if(value?["version"]?.GetValue<int>()!=1||value["vm_id"]?.GetValue<string>()!=vm.ToString("D")||value["sid"]?.GetValue<string>()!=sid)throw new InvalidDataException("pairing_invalid");
        var key=ProtectedData.Unprotect(Convert.FromBase64String(value["secret"]?.GetValue<string>()??""),Entropy(vm,sid),DataProtectionScope.LocalMachine);
        if(key.Length<32){CryptographicOperations.ZeroMemory(key);throw new InvalidDataException("pairing_invalid");}
        if(consume)File.Delete(path);
        return key;
    }
    /// <summary>
    /// The file must exist and not be a reparse point, be owned by LocalSystem or Administrators,
    /// and grant no write-style right to anyone else; deny rules are not needed for that.
    /// </summary>
    internal static void PrivateFile(string path)
    {
        var info=new FileInfo(path);
        if(!info.Exists)throw new FileNotFoundException("pairing_file_missing",path);
        if(info.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("pairing_file_invalid");
        var security=info.GetAccessControl();
        if(!Trusted.Contains(security.GetOwner(typeof(SecurityIdentifier))?.Value))throw new UnauthorizedAccessException("pairing_permissions_invalid");
        foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))
            if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&Writes)!=0&&!Trusted.Contains(rule.IdentityReference.Value))throw new UnauthorizedAccessException("pairing_permissions_invalid");
    }
    static byte[] Entropy(Guid vm,string sid)=>Protocol.Utf8.GetBytes("cage-guest-pairing\n"+vm.ToString("D")+"\n"+sid);
}
