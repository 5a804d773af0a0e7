// Stand-in for the real app, a separate program not in this repository: prints its working folder and each argument.
using System; using System.IO;
static class Program{
static int Main(string[] args){Console.WriteLine(Environment.CurrentDirectory);foreach(var a in args)Console.WriteLine(a);
if(args.Length==2&&(args[0]=="--verify-portable"||args[0]=="--diagnose-usb"||args[0]=="--verify-preview"))return Directory.Exists(args[1])||File.Exists(args[1])?0:2;return 0;}}
