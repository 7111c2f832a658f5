/*
 * Starts the WinForms admin window and supplies its helpers: a per-user data folder, a directory
 * locked to the current user on Windows, OpenSSH tool lookup, and one-time creation of an ed25519
 * device key. PrepareKey runs ssh-keygen inside a throwaway locked folder, keeps the private key
 * only as DPAPI ciphertext and the public key as text, then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

/// Entry point and the device key, data folder and OpenSSH helpers that AdminWindow calls.
internal static class Program {
  [STAThread]
  static void Main() { Application.EnableVisualStyles(); Application.Run(new AdminWindow()); }
  internal static string Data { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpsAdmin"); } }
  /// Only the current user may read the folder; Mono has no ACLs, so there umask 077 does it.
  internal static void SecureDir(string path) {
    Directory.CreateDirectory(path);
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
    DirectorySecurity acl = new DirectorySecurity();
    // Blocks inheritance and drops inherited rules, so the single rule added next is the only
    // access granted.
    acl.SetAccessRuleProtection(true, false);
    acl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
      InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
    Directory.SetAccessControl(path, acl);
  }
  internal static string Ssh(string name) {
    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", name + ".exe");
    // Falls back to the bare tool name when the system OpenSSH copy is absent.
    return File.Exists(path) ? path : name;
  }
  internal static string Quote(string s) { return "\"" + s + "\""; }
  /// Makes the device key pair on first use; the private key is kept only DPAPI-protected.
  internal static string PrepareKey() {
    string pub = Path.Combine(Data, "device-key.pub"), dpapi = Path.Combine(Data, "device-key.dpapi");
    // Both files must exist; if either is missing, a new pair is generated and overwrites them.
    if (File.Exists(pub) && File.Exists(dpapi)) return File.ReadAllText(pub).Trim();
    string dir = Path.Combine(Data, "keygen-" + Guid.NewGuid().ToString("N")), key = Path.Combine(dir, "device-key");
    SecureDir(dir);
    try {
      Process p = Process.Start(new ProcessStartInfo(Ssh("ssh-keygen"), "-q -t ed25519 -N \"\" -f " + Quote(key)) {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
      });
      // Reading stderr to the end before waiting keeps a full pipe from stalling the child.
      string err = p.StandardError.ReadToEnd(); p.WaitForExit();
      if (p.ExitCode != 0) throw new Exception("ssh-keygen 生成设备密钥失败：" + err.Trim());
      // The plaintext private key exists only in the temporary folder, which the finally block
      // removes.
      File.WriteAllBytes(dpapi, ProtectedData.Protect(File.ReadAllBytes(key), null, DataProtectionScope.CurrentUser));
      File.Copy(key + ".pub", pub, true);
      return File.ReadAllText(pub).Trim();
    } finally { try { Directory.Delete(dir, true); } catch { } }
  }
}
