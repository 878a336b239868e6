/*
 * Checks the built Debug net48 editor exe by reading its PE metadata and IL directly. Each test
 * opens its own PEReader over the exe. One test confirms that the entry point is App.Main and that
 * InitializeComponent loads the main window's XAML name. Another requires every dll beside the
 * exe, Npgsql included, to also appear as an embedded resource. The third requires the database
 * password to sit only in the config file. The src project must be built first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
using Xunit;

namespace LGSimpleEditorUtils.Tests
{
    // Reads the built exe without loading it: WPF does not run here.
    public class ExeTests
    {
        /// <summary>
        /// Climbs four levels from the test output folder, so it relies on the test project's build
        /// layout.
        /// </summary>
        private static readonly String ExeDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));

        private static PEReader OpenExe()
        {
            return new PEReader(File.OpenRead(Path.Combine(ExeDir, "LGSimpleEditorUtils.exe")));
        }

        [Fact]
        public void StartsAppThatOpensMainWindow()
        {
            using (PEReader pe = OpenExe())
            {
                MetadataReader md = pe.GetMetadataReader();
                // The CLI header holds the entry point as a MethodDef token; the cast assumes a
                // managed entry point, not a native RVA.
                MethodDefinition main = md.GetMethodDefinition((MethodDefinitionHandle)MetadataTokens.EntityHandle(pe.PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress));
                TypeDefinition app = md.GetTypeDefinition(main.GetDeclaringType());
                Assert.Equal("LGSimpleEditorUtils.App.Main", md.GetString(app.Namespace) + "." + md.GetString(app.Name) + "." + md.GetString(main.Name));

                // App.InitializeComponent sets StartupUri with ldstr "MainWindow.xaml".
                MethodDefinition init = app.GetMethods().Select(md.GetMethodDefinition).Single(m => md.GetString(m.Name) == "InitializeComponent");
                byte[] il = pe.GetMethodBody(init.RelativeVirtualAddress).GetILBytes();
                // Finds each ldstr opcode followed by a token whose top byte marks the user string
                // heap; masking keeps the heap offset. Stopping four bytes early keeps il[i + 4]
                // in bounds.
                var strings = Enumerable.Range(0, il.Length - 4).Where(i => il[i] == 0x72 && il[i + 4] == 0x70)
                    .Select(i => md.GetUserString(MetadataTokens.UserStringHandle(BitConverter.ToInt32(il, i + 1) & 0xFFFFFF)));
                Assert.Contains("MainWindow.xaml", strings);
            }
        }

        [Fact]
        public void CarriesEveryDllBesideIt()
        {
            using (PEReader pe = OpenExe())
            {
                MetadataReader md = pe.GetMetadataReader();
                var resources = md.ManifestResources.Select(h => md.GetString(md.GetManifestResource(h).Name)).ToList();
                String[] dlls = Directory.GetFiles(ExeDir, "*.dll").Select(Path.GetFileName).ToArray();
                Assert.Contains("Npgsql.dll", dlls);
                foreach (String dll in dlls)
                {
                    // EndsWith accepts resource names with a prefix before the file name.
                    Assert.Contains(resources, r => r.EndsWith(dll));
                }
            }
        }

        [Fact]
        public void TakesDbCredentialsFromItsConfig()
        {
            using (PEReader pe = OpenExe())
            {
                MetadataReader md = pe.GetMetadataReader();
                var strings = new System.Collections.Generic.List<String>();
                // Walks the whole user string heap until GetNextHandle returns nil.
                for (UserStringHandle h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = md.GetNextHandle(h))
                {
                    strings.Add(md.GetUserString(h));
                }
                Assert.Contains("simpleeditor", strings);
                Assert.DoesNotContain(strings, s => s.Contains("Password="));
            }
            // Single throws unless exactly one add element is named simpleeditor.
            XElement conn = XDocument.Load(Path.Combine(ExeDir, "LGSimpleEditorUtils.exe.config")).Descendants("add").Single(e => (String)e.Attribute("name") == "simpleeditor");
            Assert.Contains("Password=", (String)conn.Attribute("connectionString"));
        }
    }
}
