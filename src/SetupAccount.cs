/*
 * Reports whether the local setup account, the built-in Administrator (relative id 500) that an
 * unattended install signs in with, has been disabled again. Status reads it on every request, so
 * any failure to enumerate the local accounts answers false instead of throwing.
 */
using System.Runtime.InteropServices;
namespace Cage.GuestClipboard;

internal static class SetupAccount
{
    [DllImport("netapi32.dll",CharSet=CharSet.Unicode)] static extern int NetUserEnum(string? server,int level,int filter,out nint buffer,int preferred,out int read,out int total,ref int resume);
    [DllImport("netapi32.dll")] static extern int NetApiBufferFree(nint buffer);
    const int FILTER_NORMAL_ACCOUNT=2,UF_ACCOUNTDISABLE=2,ERROR_MORE_DATA=234,SetupRid=500;
    /// <summary>
    /// Entry size and the offsets of usri3_flags and usri3_user_id, from the USER_INFO_3 layout
    /// below.
    /// </summary>
    static readonly int Size=Marshal.SizeOf<UserInfo3>(),FlagsOffset=(int)Marshal.OffsetOf<UserInfo3>(nameof(UserInfo3.Flags)),IdOffset=(int)Marshal.OffsetOf<UserInfo3>(nameof(UserInfo3.UserId));

    internal static bool Disabled()
    {
        try
        {
            int resume=0,status;
            do
            {
                status=NetUserEnum(null,3,FILTER_NORMAL_ACCOUNT,out var buffer,-1,out var read,out _,ref resume);
                try
                {
                    if(status!=0&&status!=ERROR_MORE_DATA)return false;
                    for(int i=0;i<read;i++)
                        if(Marshal.ReadInt32(buffer,i*Size+IdOffset)==SetupRid)return(Marshal.ReadInt32(buffer,i*Size+FlagsOffset)&UF_ACCOUNTDISABLE)!=0;
                }
                finally{if(buffer!=0)NetApiBufferFree(buffer);}
            }while(status==ERROR_MORE_DATA);
            return false;
        }
        catch{return false;}
    }
    [StructLayout(LayoutKind.Sequential)] struct UserInfo3
    {
        public nint Name,Password;public int PasswordAge,Privilege;public nint HomeDirectory,Comment;public int Flags;public nint ScriptPath;public int AuthFlags;
        public nint FullName,UserComment,Parameters,Workstations;public int LastLogon,LastLogoff,AccountExpires,MaxStorage,UnitsPerWeek;public nint LogonHours;
        public int BadPasswordCount,NumLogons;public nint LogonServer;public int CountryCode,CodePage,UserId,PrimaryGroupId;public nint Profile,HomeDirectoryDrive;public int PasswordExpired;
    }
}
