/*
 * Unpacks an embedded zip payload into a per-user cache folder named by the payload's SHA-256,
 * checks every file against the manifest hashes, then runs the extracted RENLEVEX.exe with the
 * same arguments and returns its exit code. Main must read the manifest into PayloadId and Files
 * first, because Prepare, Valid and Child all depend on that state. With no arguments, Prepare
 * runs on a worker thread behind a splash window. With arguments, it runs directly and errors go
 * to standard error instead of a message box.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
using System.Web.Script.Serialization;
internal static class Launcher{
static readonly Assembly Assembly=Assembly.GetExecutingAssembly();
/// <summary>
/// Each payload version gets its own subfolder here, named by PayloadId, so different builds never
/// share extracted files.
/// </summary>
static readonly string CacheRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SelraNex","RENLEVEX","runtime");
/// <summary>
/// Returns true only when the top-level "language" value is exactly the string "en". A missing
/// file, malformed JSON or any other value gives false, so Chinese text is the default.
/// </summary>
internal static bool ReadEnglish(string path){try{var d=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));object v;return d!=null&&d.TryGetValue("language",out v)&&v as string=="en";}catch{return false;}}
static readonly bool English=ReadEnglish(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"SelraNex","AD14 Audio Studio","settings.json"));
/// <summary>
/// Both stay null until Main reads the manifest. Files maps a case-insensitive relative path to its
/// expected hash.
/// </summary>
static string PayloadId;static Dictionary<string,string> Files;
static string Text(string chinese,string english){return English?english:chinese;}
[STAThread]
static int Main(string[] args){
try{
// After the first line, each manifest line must have its tab at exactly index 64, with the hash
// before it and the path after it. Add throws on a repeated path, which ends startup.
using(var m=new StreamReader(Assembly.GetManifestResourceStream("payload.manifest"),Encoding.UTF8)){PayloadId=m.ReadLine();if(PayloadId==null||PayloadId.Length!=64||PayloadId.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException(Text("程序包标识无效","Invalid package identifier"));Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);string line;while((line=m.ReadLine())!=null){int t=line.IndexOf('\t');if(t!=64)throw new InvalidDataException(Text("程序包清单无效","Invalid package manifest"));Files.Add(line.Substring(t+1),line.Substring(0,t));}}
string folder=null;
if(args.Length==0){
 Application.EnableVisualStyles();
 // ControlBox is false, so the user cannot close the splash window. It closes itself once
 // preparation ends.
 using(var splash=new Form(){Text=Text("RENLEVEX 音频下载","RENLEVEX Audio Studio"),ClientSize=new System.Drawing.Size(420,95),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,ControlBox=false,Icon=System.Drawing.Icon.ExtractAssociatedIcon(Assembly.Location)}){
 splash.Controls.Add(new Label{Text=Text("正在准备程序，首次启动请稍候…","Preparing the app. First launch may take a moment…"),AutoSize=true,Left=24,Top=22});
 splash.Controls.Add(new ProgressBar{Left=24,Top=55,Width=372,Height=12,Style=ProgressBarStyle.Marquee});
 Exception preparationError=null;
 // The work starts on Shown so the window is already painted. Any exception is stored and rethrown
 // after Application.Run returns, which lets it reach the outer catch.
 splash.Shown+=async(sender,e)=>{try{folder=await Task.Run(()=>Prepare());}catch(Exception exception){preparationError=exception;}splash.Close();};
 Application.Run(splash);if(preparationError!=null)throw preparationError;}
}else folder=Prepare();if(args.Length==2&&(args[0]=="--verify-portable"||args[0]=="--diagnose-usb"||args[0]=="--verify-preview"))args[1]=Path.GetFullPath(args[1]);using(var p=Process.Start(new ProcessStartInfo{FileName=Path.Combine(folder,"RENLEVEX.exe"),WorkingDirectory=folder,Arguments=String.Join(" ",args.Select(Quote)),UseShellExecute=false})){p.WaitForExit();return p.ExitCode;}}
catch(Exception e){string message=Text("启动失败：","Startup failed: ")+e.Message+Text("\n\n请关闭已运行的 RENLEVEX 后重试，并确认本机磁盘有足够空间。","\n\nClose any running RENLEVEX windows and retry. Check that enough disk space is available.");if(args.Length==0)MessageBox.Show(message,"RENLEVEX",MessageBoxButtons.OK,MessageBoxIcon.Error);else Console.Error.WriteLine(message);return 1;}
}
/// <summary>
/// Under the lock, a target that already passes Valid is returned without reading the resource.
/// Otherwise the payload hash must equal PayloadId, every zip entry must be listed in Files exactly
/// once, and the staging copy must pass Valid before it is moved into place. An existing target is
/// renamed aside, not deleted. An abandoned mutex counts as acquired. Waiting longer than three
/// minutes throws.
/// </summary>
static string Prepare(){Directory.CreateDirectory(CacheRoot);RequirePlainDirectory(CacheRoot);var target=Path.Combine(CacheRoot,PayloadId);var lockName=@"Local\RENLEVEX.Unpack."+Environment.UserName+"."+PayloadId;using(var lck=new Mutex(false,lockName)){bool ownsLock;try{ownsLock=lck.WaitOne(TimeSpan.FromMinutes(3));}catch(AbandonedMutexException){ownsLock=true;}if(!ownsLock)throw new IOException(Text("另一个窗口正在准备程序，请稍后重试","Another window is preparing the app. Please retry shortly."));try{if(Valid(target))return target;var staging=Path.Combine(CacheRoot,PayloadId+".extract-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);try{using(var payload=Assembly.GetManifestResourceStream("payload.zip")){if(Hash(payload)!=PayloadId)throw new InvalidDataException(Text("单文件程序包已损坏，请重新复制完整 EXE","The single-file package is damaged. Copy the complete EXE again."));payload.Position=0;using(var z=new ZipArchive(payload,ZipArchiveMode.Read)){var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in z.Entries){if(!Files.ContainsKey(entry.FullName)||!seen.Add(entry.FullName))throw new InvalidDataException(Text("程序包包含未知或重复文件","The package contains unknown or duplicate files"));var output=Child(staging,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(output));using(var input=entry.Open())using(var stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write))input.CopyTo(stream);}}}if(!Valid(staging))throw new InvalidDataException(Text("释放文件后校验失败，请重新复制完整 EXE","Extracted file verification failed. Copy the complete EXE again."));if(Directory.Exists(target)){RequirePlainDirectory(target);Directory.Move(target,target+".old-"+Guid.NewGuid().ToString("N"));}Directory.Move(staging,target);return target;}finally{if(Directory.Exists(staging)){RequirePlainDirectory(staging);Directory.Delete(staging,true);}}}finally{lck.ReleaseMutex();}}}
/// <summary>
/// A missing file or a hash mismatch returns false, so Prepare re-extracts. A reparse point throws
/// instead. Each file's parent directories are checked up to folder. Files not listed in Files do
/// not affect the result.
/// </summary>
static bool Valid(string folder){if(!Directory.Exists(folder))return false;RequirePlainDirectory(folder);foreach(var item in Files){var file=Child(folder,item.Key);for(var d=Path.GetDirectoryName(file);!String.Equals(d,folder,StringComparison.OrdinalIgnoreCase);d=Path.GetDirectoryName(d)){if(!Directory.Exists(d))return false;RequirePlainDirectory(d);}if(!File.Exists(file))return false;if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException(Text("缓存中存在不支持的文件链接","The cache contains unsupported file links"));using(var input=File.OpenRead(file))if(Hash(input)!=item.Value)return false;}return true;}
static void RequirePlainDirectory(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException(Text("缓存目录不能使用符号链接","The cache folder cannot use symbolic links"));}
/// <summary>
/// Rejects rooted paths, any colon, and empty, "." or ".." segments such as "a//b" or "../x". It
/// then confirms the full path still starts with root plus a separator, so "bin/app.dll" under C:\c
/// gives C:\c\bin\app.dll.
/// </summary>
static string Child(string root,string relative){if(Path.IsPathRooted(relative)||relative.Contains(":")||relative.Split('/','\\').Any(c=>c==".."||c=="."||c.Length==0))throw new InvalidDataException(Text("程序包路径无效","Invalid package path"));var path=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(Text("程序包路径越界","A package path is outside the allowed directory"));return path;}
/// <summary>
/// Reads the stream to its end, which is why Prepare resets Position before opening the zip. The
/// result is lowercase hex, so a manifest hash matches only if it is written in lowercase.
/// </summary>
static string Hash(Stream stream){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Backslashes are doubled only before a quote or the closing quote, and a quote gets one extra
/// backslash. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
/// </summary>
static string Quote(string value){var sb=new StringBuilder("\"");int slashes=0;foreach(var c in value){if(c=='\\')slashes++;else{sb.Append('\\',c=='"'?slashes*2+1:slashes);sb.Append(c);slashes=0;}}sb.Append('\\',slashes*2);return sb.Append('"').ToString();}}
