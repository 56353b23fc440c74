// Stand-in for a Solr server, for tests and tries on a machine that has none. It is not Solr:
// it does only what ManagedLogging asks of one. HEAD answers 200 (CvWebClient.PingCheck), and a
// POST of CSV (a header line naming the fields, then rows, quoted as CSVManagedLogger quotes
// them) is taken as one document a row. Each request is printed as "<METHOD> <path and query>",
// then each document as one line of field=value pairs separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SolrStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || !args[0].StartsWith("http://127.0.0.1:"))
            {
                Console.WriteLine("usage: SolrStandIn.exe http://127.0.0.1:<port>/");
                return 1;
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0].EndsWith("/") ? args[0] : args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Answer(context);
            }
        }

        static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string reply = string.Empty;
            int status = 200;
            lock (Console.Out)
            {
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
                if (request.HttpMethod == "POST")
                {
                    string body;
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    List<List<string>> rows = ParseCsv(body);
                    int documents = 0;
                    for (int i = 1; i < rows.Count; i++)
                    {
                        List<string> pairs = new List<string>();
                        for (int j = 0; j < rows[0].Count && j < rows[i].Count; j++)
                        {
                            pairs.Add(rows[0][j] + "=" + rows[i][j]);
                        }
                        Console.WriteLine(string.Join("\t", pairs));
                        documents++;
                    }
                    reply = string.Format("added {0} documents", documents);
                }
                else if (request.HttpMethod != "HEAD")
                {
                    status = 405;
                }
            }
            context.Response.StatusCode = status;
            byte[] buffer = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Splits on commas and line ends outside quotes; a doubled quote inside quotes is one
        /// quote. Empty lines are skipped.
        /// </summary>
        static List<List<string>> ParseCsv(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        cell.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    EndRow(rows, row, cell);
                    row = new List<string>();
                }
                else
                {
                    cell.Append(c);
                }
            }
            EndRow(rows, row, cell);
            return rows;
        }

        static void EndRow(List<List<string>> rows, List<string> row, StringBuilder cell)
        {
            if (row.Count > 0 || cell.Length > 0)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }
            cell.Clear();
        }
    }
}
