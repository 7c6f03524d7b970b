// Stand-in for the game client Ralraren.exe, which is another program: it only answers the launch gate.
// Given --launcher-pipe <name> it connects to that pipe, reads the ticket line, writes it back and exits 0.
using System.IO.Pipes;

if (args is not ["--launcher-pipe", var name]) return 1;
using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
pipe.Connect(30_000);
using var reader = new StreamReader(pipe, leaveOpen: true);
using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
writer.WriteLine(reader.ReadLine());
return 0;
