/*
 * Starts a helper program from an install folder and exchanges text commands with it over TCP port
 * 5123. The constructor copies the helper file from beside this assembly to the install folder
 * read from the registry when their write times differ. It then launches the helper through a
 * shell on a separate thread and connects, retrying while the helper starts. Each call sends a
 * formatted command and reads until the reply ends with that command's terminator. QueryTable
 * turns the reply's XML into a typed DataTable. installPath is static, so all instances share it
 * once read.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;

internal sealed class ServerClient
{
    private readonly TcpClient client;
    public string applicationCode = string.Empty;
    private bool registered;
    /// <summary>
    /// Directory of this assembly's CodeBase with one resolved substring removed; it is the copy
    /// source for the helper file.
    /// </summary>
    private readonly string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(StringResolver.Resolve(780098932), string.Empty);
    private readonly string serverFileName = StringResolver.Resolve(780098939);

    public ServerClient(string code)
    {
        this.applicationCode = code;
        // SyncServerFile(false) throws when no install path is found, so construction fails before
        // anything is started.
        Thread.Sleep(100);
        this.SyncServerFile(false);
        // StartServer blocks in RunProcess until the program exits, so it runs on its own thread
        // while the connect loop below waits.
        Thread serverThread = new Thread(new ParameterizedThreadStart(this.StartServer));
        serverThread.Start(StringResolver.Resolve(780098844));
        IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(StringResolver.Resolve(780098817)), 5123);
        // The server was only just started, so a refused connect is retried until it listens, at
        // most 50 attempts 100 ms apart.
        for (int attempt = 1; ; attempt++)
        {
            this.client = new TcpClient();
            try { this.client.Connect(endPoint); break; }
            catch (SocketException) when (attempt < 50) { this.client.Close(); Thread.Sleep(100); }
        }
    }

    private static string installPath = string.Empty;

    public bool IsRegistered()
    {
        return this.registered;
    }

    public bool Authenticate()
    {
        // registered becomes true only when the reply equals one resolved string.
        this.registered = this.SendCommand(StringResolver.Resolve(780098865), this.applicationCode) == StringResolver.Resolve(780098854);
        return this.registered;
    }

    public bool Disconnect()
    {
        // Sends two commands in order, each waiting for its own reply, before clearing registered.
        this.SendCommand(StringResolver.Resolve(780098857), string.Empty);
        this.SendCommand(StringResolver.Resolve(780098779), string.Empty);
        this.registered = false;
        return true;
    }

    public DataTable QueryTable(string query)
    {
        string response = this.SendCommand(StringResolver.Resolve(780098764), query);
        return this.ParseXmlTable(response);
    }

    public int QueryInt(string query)
    {
        // The reply text is parsed with Convert.ToInt32, which throws on non-numeric text.
        return Convert.ToInt32(SendCommand(StringResolver.Resolve(780098813), query));
    }

    public DataTable ParseXmlTable(string xml)
    {
        // Drops a leading U+FEFF byte order mark character. An empty string throws at this index.
        if (xml[0] == 65279)
        {
            xml = xml.Substring(1);
        }
        DataTable table = new DataTable(StringResolver.Resolve(780098796));
        XmlDocument document = new XmlDocument();
        // With XmlResolver set to null, external resources referenced by the XML are not resolved.
        document.XmlResolver = null;
        document.LoadXml(xml);
        // Takes the document's second child node, so the data element is expected after one
        // leading node.
        XmlNode root = document.ChildNodes[1].SelectSingleNode(StringResolver.Resolve(780098704));
        foreach (XmlNode columnNode in root.SelectSingleNode(StringResolver.Resolve(780098694)).ChildNodes)
        {
            DataColumn column = new DataColumn()
            {
                ColumnName = columnNode.SelectSingleNode(StringResolver.Resolve(780098743)).InnerText,
                DataType = MapType(columnNode.SelectSingleNode(StringResolver.Resolve(780098746)).InnerText)
            };
            table.Columns.Add(column);
        }
        foreach (XmlNode rowNode in root.SelectSingleNode(StringResolver.Resolve(780098735)).ChildNodes)
        {
            DataRow row = table.NewRow();
            foreach (XmlNode cellNode in rowNode.ChildNodes)
            {
                // Cells are matched to columns by element name, so an element with no matching
                // column throws. Columns a row does not mention keep their default value.
                row[cellNode.Name] = ConvertValue(cellNode.InnerText, table.Columns[cellNode.Name].DataType);
            }
            table.Rows.Add(row);
        }
        return table;
    }

    private object ConvertValue(string value, Type type)
    {
        // Only three full type names get a conversion; every other value is returned as the
        // original string.
        string typeName = type.ToString();
        if (typeName == StringResolver.Resolve(780098102))
        {
            // Decimals are parsed with one fixed culture, so the separator does not follow the
            // machine's settings.
            return decimal.Parse(value, new CultureInfo(StringResolver.Resolve(780098442)));
        }
        if (typeName == StringResolver.Resolve(780098643))
        {
            return value == StringResolver.Resolve(780098682);
        }
        if (typeName == StringResolver.Resolve(780098638))
        {
            return Convert.FromBase64String(value);
        }
        return value;
    }

    private Type MapType(string typeName)
    {
        // The name is lowercased first, so matching ignores case. Four names map to DateTime, and
        // anything unmatched becomes string.
        string name = typeName.ToLower();
        if (name == StringResolver.Resolve(780098658))
        {
            return typeof(bool);
        }
        if (name == StringResolver.Resolve(780098614))
        {
            return typeof(int);
        }
        if (name == StringResolver.Resolve(780098583))
        {
            return typeof(Guid);
        }
        if (name == StringResolver.Resolve(780098616))
        {
            return typeof(decimal);
        }
        if (name == StringResolver.Resolve(780098606))
        {
            return typeof(byte[]);
        }
        if (name == StringResolver.Resolve(780098584) || name == StringResolver.Resolve(780098573) || name == StringResolver.Resolve(780096477) || name == StringResolver.Resolve(780096450))
        {
            return typeof(DateTime);
        }
        return typeof(string);
    }

    private string SendCommand(string command, string payload)
    {
        Stream stream = this.client.GetStream();
        stream.ReadTimeout = 30000;
        // The request is the UTF-8 text of a resolved format string filled with command and
        // payload.
        byte[] request = Encoding.UTF8.GetBytes(string.Format(StringResolver.Resolve(780096498), command, payload));
        stream.Write(request, 0, request.Length);
        // The buffer starts at 10,485,760 bytes and grows by that much after each read that does
        // not end the reply.
        int chunkSize = 10485760;
        this.client.ReceiveBufferSize = chunkSize;
        byte[] buffer = new byte[chunkSize];
        int received = 0;
        try
        {
            string tail;
            int read;
            while (true)
            {
                // Reads in after the bytes already received. A return of 0 means the peer closed
                // the connection, reported as IOException.
                read = stream.Read(buffer, received, chunkSize);
                if (read == 0)
                {
                    throw new IOException();
                }
                received += read;
                // Only the last 20 bytes (fewer if less has arrived) are decoded to look for a
                // terminator, so each check stays cheap however large the reply is.
                int tailLength = 20;
                if (tailLength > received)
                {
                    tailLength = received;
                }
                tail = this.DecodeResponse(buffer, received - tailLength, tailLength, string.Empty);
                if (tail.EndsWith(StringResolver.Resolve(780096489) + command + StringResolver.Resolve(780096400)))
                {
                    return this.DecodeResponse(buffer, 0, received, command);
                }
                if (tail.EndsWith(StringResolver.Resolve(780096408)))
                {
                    // A different terminator marks an error reply, whose unwrapped text becomes
                    // the exception message.
                    throw new Exception(DecodeResponse(buffer, 0, received, StringResolver.Resolve(780096393)));
                }
                Array.Resize<byte>(ref buffer, buffer.Length + chunkSize);
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            buffer = null;
            // Forces a collection only when the reply outgrew the first chunk.
            if (received > chunkSize)
            {
                GC.Collect();
            }
        }
    }

    private string DecodeResponse(byte[] data, int offset, int count, string tag)
    {
        UTF8Encoding encoding = new UTF8Encoding();
        // With a tag, skips tag.Length + 2 leading bytes and drops tag.Length * 2 + 5 in total.
        // For example, a one-character tag skips 3 bytes and removes 7.
        if (tag != string.Empty)
        {
            offset += tag.Length + 2;
            count -= tag.Length * 2 + 5;
        }
        return encoding.GetString(data, offset, count);
    }

    [SuppressMessage("Microsoft.Security", "CA2100")]
    private void StartServer(object argument)
    {
        // Any failure here is swallowed, so the constructor only notices when its connection
        // attempts run out.
        try
        {
            this.RunProcess((ServerClient.installPath + StringResolver.Resolve(780096445)) + this.serverFileName, argument.ToString());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tries each HKEY_LOCAL_MACHINE key in order and uses the value under the first key that
    /// exists, removing one trailing resolved character. With no key found, installPath is set
    /// empty.
    /// </summary>
    public string ReadInstallPath()
    {
        string[] keyPaths = new string[]
        {
            StringResolver.Resolve(780096421),
            StringResolver.Resolve(780096308)
        };
        foreach (string keyPath in keyPaths)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath);
            if (key != null)
            {
                ServerClient.installPath = key.GetValue(StringResolver.Resolve(780096147)).ToString();
                if (ServerClient.installPath.EndsWith(StringResolver.Resolve(780096445)))
                {
                    ServerClient.installPath = ServerClient.installPath.Remove(ServerClient.installPath.Length - 1);
                }
                return ServerClient.installPath;
            }
        }
        ServerClient.installPath = string.Empty;
        return ServerClient.installPath;
    }

    [SuppressMessage("Microsoft.Security", "CA2101")]
    private void SyncServerFile(bool ignoreMissing)
    {
        // The registry is read only while installPath is empty. With ignoreMissing set, a missing
        // path just skips the copy.
        if (ServerClient.installPath == string.Empty && this.ReadInstallPath() == string.Empty)
        {
            if (!ignoreMissing)
            {
                throw new Exception(StringResolver.Resolve(780096137));
            }
        }
        else
        {
            FileInfo sourceFile = new FileInfo(this.assemblyDirectory + StringResolver.Resolve(780096445) + this.serverFileName);
            FileInfo installedFile = new FileInfo(ServerClient.installPath + StringResolver.Resolve(780096445) + this.serverFileName);
            // Copies whenever the write times differ in either direction, including when the
            // installed file does not exist.
            if (sourceFile.LastWriteTime != installedFile.LastWriteTime)
            {
                File.Copy(this.assemblyDirectory + StringResolver.Resolve(780096445) + this.serverFileName, ServerClient.installPath + StringResolver.Resolve(780096445) + this.serverFileName, true);
            }
        }
    }

    [SuppressMessage("Microsoft.Security", "CA2100")]
    private string RunProcess(string fileName, string arguments)
    {
        Process process;
        string error;
        string output = string.Empty;
        error = string.Empty;
        process = null;
        try
        {
            process = new Process();
            string commandLine;
            // The program runs through a shell located in Environment.SystemDirectory, with the
            // file name and arguments placed by resolved format strings.
            string shell = string.Format(CultureInfo.InvariantCulture, StringResolver.Resolve(780096172), Environment.SystemDirectory);
            commandLine = string.Format(CultureInfo.InvariantCulture, StringResolver.Resolve(780096094), fileName);
            if (arguments != null && arguments.Length > 0)
            {
                commandLine += string.Format(CultureInfo.InvariantCulture, StringResolver.Resolve(780096077), arguments, CultureInfo.InvariantCulture);
            }
            // No window and no shell execute; all three streams are redirected, and output and
            // error are decoded with code page 850.
            ProcessStartInfo startInfo = new ProcessStartInfo(shell, commandLine)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.GetEncoding(850),
                StandardOutputEncoding = Encoding.GetEncoding(850)
            };
            process.StartInfo = startInfo;
            process.Start();
            // Standard output is read asynchronously while standard error is read to the end, so
            // neither pipe can fill and block the child.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
            error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            output = outputTask.Result;
            process.WaitForExit();
            if (process.ExitCode != 0 && error == null)
            {
                error = output;
            }
        }
        catch (Win32Exception win32Exception)
        {
            throw new Exception(StringResolver.Resolve(780096118) + win32Exception.ToString());
        }
        catch (Exception ex)
        {
            throw new Exception(StringResolver.Resolve(780096106) + ex.ToString());
        }
        finally
        {
            if (process != null)
            {
                process.Close();
                process.Dispose();
                process = null;
            }
        }
        // Any text on standard error makes the call throw with that text, even when the exit code
        // is 0.
        if (!(error != string.Empty))
        {
            return output;
        }
        throw new Exception(error);
    }
}
