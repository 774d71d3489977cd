// STAND-IN for the access-control central, so that DesktopReaderLibrary.Central has a central to
// talk to. It serves http://127.0.0.1:PORT/api/COMMAND (form POSTs, answers of one "Name=Value" a
// line, errors as "Error=NAME") and computes each answer from its data file (central.txt beside
// it: users, central settings, the central's name, system keys and cards) and the request.
// It prints each request (but passwords) and each card result it receives.
//   mono CentralStub.exe [PORT [DATAFILE]]      (default 8080 and central.txt)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class CentralStub
{
    private readonly string dataFile;
    private string session;
    private readonly Dictionary<string, int> passes = new Dictionary<string, int>();

    private CentralStub(string dataFile)
    {
        this.dataFile = dataFile;
    }

    static void Main(string[] args)
    {
        int port = (args.Length > 0) ? int.Parse(args[0]) : 8080;
        string dataFile = (args.Length > 1) ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "central.txt");
        CentralStub stub = new CentralStub(dataFile);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Central stand-in on http://127.0.0.1:{0}/ with {1}", port, dataFile);
        while (true)
        {
            stub.Serve(listener.GetContext());
        }
    }

    private void Serve(HttpListenerContext context)
    {
        string command = context.Request.Url.AbsolutePath.Replace("/api/", "");
        var args = new Dictionary<string, string>();
        using (StreamReader reader = new StreamReader(context.Request.InputStream))
        {
            foreach (string pair in reader.ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                args[Uri.UnescapeDataString(kv[0])] = (kv.Length > 1) ? Uri.UnescapeDataString(kv[1]) : "";
            }
        }
        Console.WriteLine("request {0}: {1}", command,
            string.Join(" ", args.Where(a => a.Key != "Password" && a.Key != "Session").Select(a => a.Key + "=" + a.Value)));
        List<string[]> data = File.ReadAllLines(dataFile)
            .Where(l => !l.StartsWith("#") && l.Contains("|")).Select(l => l.Split('|')).ToList();
        byte[] answer = Encoding.UTF8.GetBytes(string.Join("\n", Answer(command, args, data)) + "\n");
        context.Response.ContentType = "text/plain";
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }

    private List<string> Answer(string command, Dictionary<string, string> args, List<string[]> data)
    {
        Func<string, string> arg = name => args.ContainsKey(name) ? args[name] : "";
        Func<string, string, string[]> find = (kind, name) => data.FirstOrDefault(d => d[0] == kind && d[1] == name);
        Func<string, string> setting = name => (find("setting", name) ?? new[] { "", "", "" })[2];

        if (command == "init")
        {
            return new List<string> { "Status=OK" };
        }
        if (command == "login")
        {
            if (!data.Any(d => d[0] == "user" && d[1] == arg("User") && d.Length > 2 && d[2] == arg("Password")))
            {
                return new List<string> { "Error=INVALID_USERNAME_OR_PASSWORD" };
            }
            session = Guid.NewGuid().ToString("N");
            return new List<string> { "Session=" + session };
        }
        if (session == null || arg("Session") != session)
        {
            return new List<string> { "Error=INVALID_SESSION" };
        }

        string uid = arg("UID");
        string[] card = find("card", uid);
        var answer = new List<string> { "Status=OK" };
        switch (command)
        {
            case "session":
                break;
            case "setting":
                answer.Add("Value=" + setting(arg("Name")));
                break;
            case "name":
                answer.Add("Name=" + (data.FirstOrDefault(d => d[0] == "name") ?? new[] { "", "" })[1]);
                break;
            case "systemconfig":
                answer.AddRange(data.Where(d => d[0] == "key").Select(d => d[1] + "=" + d[2]));
                break;
            case "card":
                if (find("error", uid) != null)
                {
                    return new List<string> { "Error=" + find("error", uid)[2] };
                }
                passes[uid] = 0;
                answer.Add("IdDevType=" + ((card != null) ? card[2] : "UNKNOWN CARD"));
                answer.Add("User=" + ((card != null) ? card[3] : ""));
                if (card != null && card[2] == "CONFIGURATION CARD")
                {
                    answer.Add("ProjectName=" + setting("ProjectName"));
                    answer.Add("AuthKeys=" + setting("AuthKeys"));
                    answer.Add("WriteBuffer2=" + setting("WriteBuffer"));
                }
                answer.AddRange(Write(card, 0));
                break;
            case "cardresult":
                Console.WriteLine("card result {0}: {1}", uid, arg("Result"));
                passes[uid] = passes.ContainsKey(uid) ? passes[uid] + 1 : 1;
                answer.AddRange(Write(card, passes[uid]));
                break;
            default:
                return new List<string> { "Error=INVALID_CENTRAL_RESPONSE" };
        }
        return answer;
    }

    /// <summary>
    /// The write that a card's pass asks for, WriteAddress -1 when there is none.
    /// </summary>
    private static List<string> Write(string[] card, int pass)
    {
        int index = 4 + 2 * pass;
        if (card == null || card.Length <= index + 1 || card[index] == "-1")
        {
            return new List<string> { "WriteAddress=-1" };
        }
        return new List<string> { "WriteAddress=" + card[index], "WriteBuffer=" + card[index + 1] };
    }
}
