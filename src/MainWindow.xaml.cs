/*
 * A desktop window that, once the user confirms, overwrites the stored password of the 'admin'
 * account in a PostgreSQL table with the lowercase hex SHA-256 digest of six zeros, then reports
 * the outcome in a dialog. The constructor first registers a resolver that loads missing
 * dependency DLLs from resources embedded in this assembly, then fades the window in. The button
 * handler asks for confirmation and calls doInitCommand, which reads its connection string from
 * the application configuration. Other helpers hash text, read one key from a properties file
 * under init_ssew_dir, and run external processes, optionally appending their output to a log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Text;
using Npgsql;
using MessageBox = System.Windows.Forms.MessageBox;
using System.Windows.Media.Animation;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace LGSimpleEditorUtils
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        private const String NOTHING = "NOTHING";
        private const String SEDITOR = "SELSALIO Simple Editor";

        private enum Installed
        {
            installed_NOTHING = -1,
            installed_SEDITOR = 4
        }

        private String init_ssew_dir = "";
        private String logFile = "";
        private Installed installed = Installed.installed_SEDITOR;
        private String defalutHttpProtocol = "org.apache.coyote.http11.Http11Protocol";

        private int current_mode = 1;

        public MainWindow()
        {
            // callback routine ...
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);

            // Opacity goes from 0 to 1 over 1000 ms, and a deceleration ratio of 1 makes the fade
            // slow down until it stops at full opacity.
            DoubleAnimation animOpacity = new DoubleAnimation();
            animOpacity.From = 0.0f;   //透明
            animOpacity.To = 1.0f;     //不透明
            animOpacity.DecelerationRatio = 1.0f;
            animOpacity.Duration = new Duration(TimeSpan.FromMilliseconds(1000));   //ui载入动画时间，单位：毫秒ms。
            this.BeginAnimation(Window.OpacityProperty, animOpacity);
            
            InitializeComponent();
            this.Title = "SELSALIO SimpleEditor Util V1.0.0";
            this.tab1_label.Content = "SELSALIO Simple Editor Util\nIf you forgot your password, you can reset it here.\nClick the button below to reset password.";
        }

#pragma warning disable CS1591 // 遺漏對 XML 註解的順序。這個方法(Assembly)是非公開的。

        /// <summary>
        /// The runtime calls this when it cannot find an assembly. The part of the display name
        /// before the first comma becomes the file name, so "Npgsql, Version=..." becomes
        /// "Npgsql.dll". The first embedded resource whose name ends with it is loaded from raw
        /// bytes, and returning null lets normal resolution fail.
        /// </summary>
        private static Assembly ResolveAssembly(Object sender, ResolveEventArgs args)
#pragma warning restore CS1591 // 遺漏對 XML 註解的順序。這個方法(Assembly)是非公開的。
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            String dllName = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";
            IEnumerable<String> matches = executingAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (matches.Count() > 0)
            {
                String resourceName = matches.First();
                using (Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (manifestResourceStream == null)
                        return null;
                    // The buffer is sized to the whole resource so the bytes can be passed to
                    // Assembly.Load in one array.
                    byte[] rawAssembly = new byte[manifestResourceStream.Length];
                    manifestResourceStream.Read(rawAssembly, 0, rawAssembly.Length);
                    return Assembly.Load(rawAssembly);
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Only a Yes answer goes on to the database update; No leaves everything unchanged.
        /// </summary>
        private void Init_PasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.DialogResult decision = MessageBox.Show("Do you want to reset your password?", "Alert Dialog", System.Windows.Forms.MessageBoxButtons.YesNo);
            if (decision == System.Windows.Forms.DialogResult.Yes)
            {
                doInitCommand();
            }
        }

        private void doInitCommand()
        {
            string msg = "";
            // The using block closes the connection on every path, including when Open throws.
            using (NpgsqlConnection conn = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["simpleeditor"].ConnectionString))
            {
                try
                {
                    conn.Open();
                    using (var command = new NpgsqlCommand())
                    {
                        command.Connection = conn;
                        // The column receives the 64-character hex string from SHA256Hash, not the
                        // plain text.
                        String passwd = SHA256Hash("000000");
                        // The value is passed as a parameter, and only rows whose account is
                        // exactly 'admin' are affected.
                        command.CommandText = "update tb_user set passwd=@passwd where account='admin'";
                        command.Parameters.AddWithValue("@passwd", passwd);
                        // An UPDATE returns no rows, so the loop body never runs and only drains
                        // the reader.
                        using (NpgsqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                            }
                        }
                    }
                    // This is reached only when no exception was thrown, whether or not any row
                    // matched.
                    msg = "Your password has been reset to \"000000\".(six zeros)";
                }
                catch (NpgsqlException ex)
                {
                    Console.WriteLine("============== NpgsqlException ==============");
                    Console.WriteLine(ex.Message);
                    msg = "============== NpgsqlException ==============\n\n" + ex.Message;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("============== Exception ==============");
                    Console.WriteLine(ex.Message);
                    msg = "============== Exception ==============\n\n" + ex.Message;
                }
                finally
                {
                    // Every exception is caught above, so a dialog is always shown: either the
                    // success text or the error text.
                    MessageBox.Show(msg, "Result Dialog");
                }
            }
        }

        /// <summary>
        /// Returns the value of the last line whose text before '=' is exactly db.password, with no
        /// trimming. A value holding '=' is cut at its first '='. Any failure, such as a missing
        /// file, yields "".
        /// </summary>
        private String readDBPassword()
        {
            string result = "";
            try
            {
                String[] fileLines = File.ReadAllLines(init_ssew_dir + @"\server\webapps\SuperSignElite-w\WEB-INF\classes\props\db.properties");
                foreach (var line in fileLines)
                {
                    String[] token = line.Split('=');
                    if (token[0] == "db.password")
                    {
                        result = token[1];
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Encoding.ASCII turns non-ASCII characters into '?' before hashing. Each of the 32 digest
        /// bytes becomes two lowercase hex digits, so byte 0x0A gives "0a" and the result has 64
        /// characters.
        /// </summary>
        public static String SHA256Hash(String Data)
        {
            var sha256 = new SHA256Managed();
            byte[] digest = sha256.ComputeHash(Encoding.ASCII.GetBytes(Data));
            var sb = new StringBuilder();
            foreach (var b in digest)
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same scheme as SHA256Hash, but the 64-byte digest gives 128 hex characters.
        /// </summary>
        public static String SHA512Hash(String Data)
        {
            var sha512 = new SHA512Managed();
            byte[] digest = sha512.ComputeHash(Encoding.ASCII.GetBytes(Data));
            var sb = new StringBuilder();
            foreach (var b in digest)
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        private void execCommand(String filepath, String args, String loggingFile)
        {
            StreamReader sr;
            execCommand(filepath, args, loggingFile, out sr);
        }

        /// <summary>
        /// Runs the program with no window or shell and both streams redirected, and hands standard
        /// output back through sr. If Start throws, the error is swallowed and sr stays null.
        /// </summary>
        private void execCommand(String filepath, String args, String loggingFile, out StreamReader sr)
        {
            sr = null;
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = filepath;
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                sr = process.StandardOutput;
                if (loggingFile != null)
                {
                    // Standard output is read alongside, so a full pipe cannot block the child.
                    var output = process.StandardOutput.ReadToEndAsync();
                    // Standard error is written to the log before standard output.
                    File.AppendAllText(loggingFile, process.StandardError.ReadToEnd(), Encoding.UTF8);
                    File.AppendAllText(loggingFile, output.Result, Encoding.UTF8);
                }
                // Waits at most 500 ms and then returns even if the process is still running.
                process.WaitForExit(500);
            }
            catch (Exception)
            {
            }
        }

        private void writeLogFile(String fileName, String content)
        {
            // Creates the file if it does not exist and ends each entry with CRLF.
            File.AppendAllText(fileName, content + "\r\n", Encoding.UTF8);
        }

    }
}
