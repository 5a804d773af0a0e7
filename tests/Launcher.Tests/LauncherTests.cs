/*
 * These tests run the built launcher as a child process under a fresh temporary HOME and check its
 * exit code, standard output and standard error. They also call its private static helpers through
 * reflection. Each test makes its own home, so cache and settings folders never carry over between
 * tests. Run returns a tuple of exit code, output and error text. Settings and Runtime give the
 * per-user folders the launcher is expected to use under that home, and Snapshot records the cache
 * so two runs can be compared.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Text; using Xunit;
public class LauncherTests{
/// <summary>
/// The tests start the same assembly they reference, so they always exercise this build.
/// </summary>
static readonly string Exe=typeof(Launcher).Assembly.Location;
/// <summary>
/// The first line of the embedded manifest names the folder the app is expected to be unpacked into
/// under Runtime.
/// </summary>
static readonly string Id=new StreamReader(typeof(Launcher).Assembly.GetManifestResourceStream("payload.manifest")).ReadLine();
static string NewHome(){var home=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(home);return home;}
/// <summary>
/// Only the parent folders are created, so ReadEnglish first meets a missing file.
/// </summary>
static string Settings(string home){var path=Path.Combine(home,".config","SelraNex","AD14 Audio Studio","settings.json");Directory.CreateDirectory(Path.GetDirectoryName(path));return path;}
static string Runtime(string home){return Path.Combine(home,".local","share","SelraNex","RENLEVEX","runtime");}
// Starts a launcher as a user would, with HOME as its only per-user folder and its working folder; a window left open is killed after a minute.
static Tuple<int,string,string> Run(string home,string exe,params string[] args){
 // Every argument is quoted with its backslashes and quotes escaped, so spaces, inner quotes and a
 // trailing backslash reach the launcher intact, as the first test checks.
 var info=new ProcessStartInfo(exe,String.Join(" ",args.Select(a=>"\""+a.Replace("\\","\\\\").Replace("\"","\\\"")+"\""))){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,StandardErrorEncoding=Encoding.UTF8,WorkingDirectory=home};
 // Removing the XDG variables leaves HOME as the only base, matching the paths Settings and
 // Runtime build.
 info.EnvironmentVariables["HOME"]=home;info.EnvironmentVariables["LANG"]="C.UTF-8";info.EnvironmentVariables.Remove("XDG_DATA_HOME");info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
 // Both streams are drained before waiting, so a child that fills one pipe cannot stall. The
 // second WaitForExit makes ExitCode readable after a Kill.
 using(var p=Process.Start(info)){var error=p.StandardError.ReadToEndAsync();var output=p.StandardOutput.ReadToEndAsync();if(!p.WaitForExit(60000))p.Kill();p.WaitForExit();return Tuple.Create(p.ExitCode,output.Result,error.Result);}}
/// <summary>
/// The wrapper is unwrapped so Assert.Throws sees the helper's own exception type.
/// </summary>
static object Call(string name,params object[] args){try{return typeof(Launcher).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,args);}catch(TargetInvocationException e){throw e.InnerException;}}
/// <summary>
/// Any rewritten, added or removed entry changes the write ticks or the sorted list, and so the
/// string.
/// </summary>
static string Snapshot(string folder){return String.Join("\n",Directory.GetFileSystemEntries(folder,"*",SearchOption.AllDirectories).OrderBy(f=>f).Select(f=>f+" "+File.GetLastWriteTimeUtc(f).Ticks));}
[Fact] public void CommandLineStartPassesArgumentsAndExitCode(){
 var home=NewHome();Directory.CreateDirectory(Path.Combine(home,"data"));
 var r=Run(home,Exe,"a b","say \"hi\"",@"C:\dir\");
 Assert.Equal(0,r.Item1);Assert.Equal(Path.Combine(Runtime(home),Id)+"\na b\nsay \"hi\"\nC:\\dir\\\n",r.Item2);
 r=Run(home,Exe,"--verify-portable","data");Assert.Equal(0,r.Item1);Assert.EndsWith("\n"+Path.Combine(home,"data")+"\n",r.Item2);
 Assert.Equal(2,Run(home,Exe,"--verify-portable","missing").Item1);}
[Fact] public void WindowStartPreparesThenRunsTheApp(){
 var home=NewHome();var r=Run(home,Exe);Assert.Equal(0,r.Item1);Assert.Equal(Path.Combine(Runtime(home),Id)+"\n",r.Item2);}
[Fact] public void LanguageFollowsSettings(){
 var home=NewHome();var settings=Settings(home);
 Assert.False(Launcher.ReadEnglish(settings));
 File.WriteAllText(settings,"{\"language\":\"zh\"}");Assert.False(Launcher.ReadEnglish(settings));
 File.WriteAllText(settings,"{\"language\":");Assert.False(Launcher.ReadEnglish(settings));
 File.WriteAllText(settings,"{\"language\":\"en\"}");Assert.True(Launcher.ReadEnglish(settings));
 // A symbolic link standing in for the cache folder makes startup fail with exit code 1. The error
 // language follows the setting, so deleting the settings file switches the message.
 Directory.CreateDirectory(Path.GetDirectoryName(Runtime(home)));Process.Start("ln",$"-s \"{home}\" \"{Runtime(home)}\"").WaitForExit();
 var r=Run(home,Exe,"x");Assert.Equal(1,r.Item1);Assert.Contains("Startup failed: The cache folder cannot use symbolic links",r.Item3);
 File.Delete(settings);r=Run(home,Exe,"x");Assert.Equal(1,r.Item1);Assert.Contains("启动失败：缓存目录不能使用符号链接",r.Item3);}
[Fact] public void CacheIsKeptThenRepairedWhenChanged(){
 var home=NewHome();Assert.Equal(0,Run(home,Exe,"x").Item1);var before=Snapshot(Runtime(home));
 Assert.Equal(0,Run(home,Exe,"x").Item1);Assert.Equal(before,Snapshot(Runtime(home)));
 // Changing one unpacked file makes the next run move the folder aside as Id.old-* and unpack it
 // afresh.
 File.AppendAllText(Path.Combine(Runtime(home),Id,"RENLEVEX.exe.config"),"changed");
 var r=Run(home,Exe,"x");Assert.Equal(0,r.Item1);Assert.Equal(Path.Combine(Runtime(home),Id)+"\nx\n",r.Item2);
 var aside=Assert.Single(Directory.GetDirectories(Runtime(home),Id+".old-*"));Assert.EndsWith("changed",File.ReadAllText(Path.Combine(aside,"RENLEVEX.exe.config")));
 // The earlier snapshot also listed the Id folder itself, so one extra line means the fresh unpack
 // holds the same number of entries.
 Assert.Equal(before.Split('\n').Length,Snapshot(Path.Combine(Runtime(home),Id)).Split('\n').Length+1);}
[Fact] public void DamagedPackageIsRefused(){
 var home=NewHome();File.WriteAllText(Settings(home),"{\"language\":\"en\"}");var zip=new MemoryStream();typeof(Launcher).Assembly.GetManifestResourceStream("payload.zip").CopyTo(zip);var payload=zip.ToArray();var exe=File.ReadAllBytes(Exe);
 // The package bytes are found inside the executable by a linear scan, and the low bit of their
 // middle byte is flipped.
 var at=Enumerable.Range(0,exe.Length-payload.Length).First(i=>exe.Skip(i).Take(payload.Length).SequenceEqual(payload));exe[at+payload.Length/2]^=1;
 var copy=Path.Combine(home,"Launcher.exe");File.WriteAllBytes(copy,exe);
 var r=Run(home,copy,"x");Assert.Equal(1,r.Item1);Assert.Contains("The single-file package is damaged",r.Item3);}
[Fact] public void ChildRefusesUnsafePaths(){
 var root=Path.Combine(Path.GetTempPath(),"root");
 // An absolute path, a colon, a leading "./", a ".." segment and an empty segment each throw
 // InvalidDataException.
 foreach(var bad in new[]{Path.GetTempPath(),"a:b","./a","a/../b","a//b"})Assert.Throws<InvalidDataException>(()=>Call("Child",root,bad));
 Assert.Equal(Path.Combine(root,"a","b.txt"),Call("Child",root,"a/b.txt"));}
[Fact] public void QuoteFollowsWindowsRules(){
 // Backslashes are doubled only before a quote or the closing quote. C:\dir\ ends with two, a\"b
 // gets three before the quote, and a\\b c stays unchanged.
 Assert.Equal("\"C:\\dir\\\\\"",Call("Quote",@"C:\dir\"));Assert.Equal("\"a\\\"b\"",Call("Quote","a\"b"));
 Assert.Equal("\"a\\\\\\\"b\"",Call("Quote","a\\\"b"));Assert.Equal("\"a\\\\b c\"",Call("Quote","a\\\\b c"));}}
