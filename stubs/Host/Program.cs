// Stand-in for the phone: shows MainPage as text and reads one command a line from standard input.
using GetMeNotified.Host;

Console.OutputEncoding = System.Text.Encoding.UTF8;

var session = new HostSession();
Console.WriteLine("Commands: tap <button text> · type <entry placeholder> = <text> · pick <index> · select <list item number>");
Console.WriteLine("          push <title> | <body> | key=value; ... · open <title> | <body> | key=value; ... · show · quit");
Console.WriteLine(session.Screen());

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (line.Trim().Length > 0)
    {
        Console.WriteLine(session.Execute(line));
    }
}
