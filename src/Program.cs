/*
 * A console tool that rebuilds meta.xml from config.xml in the folder holding its executable. It
 * watches that folder and all subfolders, and every create, delete or rename event runs
 * generateMeta. generateMeta reads config.xml through parseConfig, which fills the author, version
 * and type fields and collects output elements in the shared list, with parseFolders and
 * parseExports adding to that list. It then writes an info node followed by the collected
 * elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace UpdateMeta
{
    class Program
    {
        private FileSystemWatcher watcher;
        private string path;
        private string resourceAuthor, resourceVersion, resourceType;
        private XmlDocument meta;
        private XmlElement root;
        private List<XmlElement> elements;

        /// <summary>
        /// Main never returns, because the constructor below loops forever.
        /// </summary>
        static void Main(string[] args)
        {
            new Program();
        }

        /// <summary>
        /// The handlers are attached before the first build, so file events during that build also
        /// lead to a rebuild.
        /// </summary>
        public Program()
        {
            Console.WriteLine("Creating FileWatcher");
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            watcher = new FileSystemWatcher(path);

            //Monitor children
            watcher.IncludeSubdirectories = true;

            //All regular events
            Console.WriteLine("Adding Handlers");
            watcher.Changed += new FileSystemEventHandler(OnChange);
            watcher.Created += new FileSystemEventHandler(onCreate);
            watcher.Deleted += new FileSystemEventHandler(onDelete);
            watcher.Renamed += new RenamedEventHandler(OnRename);

            //Run inital binding
            generateMeta();

            //Loop
            while (true)
            {
                // The loop only keeps the process alive; its result is discarded, and the handlers
                // do all the work.
                watcher.WaitForChanged(WatcherChangeTypes.All);
            }
        }

        /// <summary>
        /// Edits to existing files trigger no rebuild, and that includes edits to config.xml. Only
        /// create, delete and rename events lead to one.
        /// </summary>
        public void OnChange(object source, FileSystemEventArgs e)
        {
        }

        public void onCreate(object source, FileSystemEventArgs e)
        {
            generateMeta();
        }

        public void onDelete(object source, FileSystemEventArgs e)
        {
            generateMeta();
        }

        /// <summary>
        /// It takes FileSystemEventArgs, and the RenamedEventHandler binding works because
        /// RenamedEventArgs derives from that type.
        /// </summary>
        public void OnRename(object source, FileSystemEventArgs e)
        {
            generateMeta();
        }

        // Watcher events can arrive on several threads at once, so rebuilds take turns.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void generateMeta()
        {
            // The list and document are reset before parsing because parseConfig creates its nodes
            // from this new meta. Nodes from an earlier document could not be appended to this
            // root.
            elements = new List<XmlElement>();
            //Start a new XML object model
            meta = new XmlDocument();
            //Create the root
            root = meta.CreateElement("meta");
            //Optain / parse config.xml
            try
            {
                parseConfig();
            }
            catch (Exception e) when (e is IOException || e is XmlException)
            {
                // config.xml can be missing, locked or half written while it is saved. meta.xml
                // stays as it was until the next event, and the watcher goes on.
                Console.WriteLine("Could not read config.xml: {0}", e.Message);
                return;
            }
            //Create the info node
            root.AppendChild(createInfoNode());

            // Output order is the info node first, then elements in the order config.xml lists
            // them. Within a folder, they follow the order Directory.GetFiles returns.
            foreach (XmlElement element in elements)
            {
                root.AppendChild(element);
            }

            meta.AppendChild(root);
            meta.Save(path + "/meta.xml");
            Console.Clear();
            Console.WriteLine("Meta regenerated");
        }

        public void parseConfig()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path + "/config.xml");
            // Clearing these means that a tag missing from config.xml gives an empty attribute on
            // info, not a value left over from the last build.
            resourceAuthor = "";
            resourceVersion = "";
            resourceType = "";
            // Only element children of the first top-level node are read, so comments are skipped,
            // and unknown names fall through to the default case.
            foreach (XmlElement childNode in doc.ChildNodes[0].ChildNodes.OfType<XmlElement>())
            {
                // A repeated author, type or version tag overwrites the earlier one, so the last
                // wins. Repeated min_mta_version, oop, folders or exports tags each add more
                // elements.
                switch (childNode.Name)
                {
                    case "author":
                        Console.WriteLine("Setting author to '{0}'", childNode.InnerXml);
                        resourceAuthor = childNode.InnerXml;
                        break;
                    case "type":
                        Console.WriteLine("Setting type to '{0}'", childNode.InnerXml);
                        resourceType = childNode.InnerXml;
                        break;
                    case "version":
                        Console.WriteLine("Setting version to '{0}'", childNode.InnerXml);
                        resourceVersion = childNode.InnerXml;
                        break;
                    case "min_mta_version":
                        XmlElement mtaElement = meta.CreateElement("min_mta_version");
                        // GetAttribute returns an empty string when the attribute is absent, so
                        // client and server are always written, possibly empty.
                        mtaElement.SetAttribute("client", childNode.GetAttribute("client"));
                        mtaElement.SetAttribute("server", childNode.GetAttribute("server"));
                        elements.Add(mtaElement);
                        Console.WriteLine("Setting min_mta_version client to '{0}'", childNode.GetAttribute("client"));
                        Console.WriteLine("Setting min_mta_version server to '{0}'", childNode.GetAttribute("server"));
                        break;
                    case "oop":
                        XmlElement oopElement = meta.CreateElement("oop");
                        // The enabled attribute becomes the text of the oop element, not an
                        // attribute of it.
                        oopElement.InnerText = childNode.GetAttribute("enabled");
                        elements.Add(oopElement);
                        break;
                    case "folders":
                        parseFolders(childNode);
                        break;
                    case "exports":
                        parseExports(childNode);
                        break;
                    default:
                        break;
                }
            }
        }

        public void parseExports(XmlElement node)
        {
            // Child element names are not checked: every element child becomes one export whose
            // function is its text. Its type and http attributes are copied only when present.
            foreach (XmlElement element in node.ChildNodes.OfType<XmlElement>())
            {
                XmlElement exportElement = meta.CreateElement("export");
                exportElement.SetAttribute("function", element.InnerText);
                if (element.HasAttribute("type"))
                {
                    exportElement.SetAttribute("type", element.GetAttribute("type"));
                }
                if (element.HasAttribute("http"))
                {
                    exportElement.SetAttribute("http", element.GetAttribute("http"));
                }
                elements.Add(exportElement);
            }
        }

        public void parseFolders(XmlElement node)
        {
            foreach (XmlElement element in node.ChildNodes.OfType<XmlElement>())
            {
                // The type attribute becomes the element name of every file entry from this
                // folder, such as script or file.
                string type = element.GetAttribute("type");
                string entry = element.GetAttribute("path");
                Console.WriteLine("Indexing {0} folder: {1}", type, entry);

                // A folder that does not exist adds nothing and reports no error.
                if (Directory.Exists(path + "\\" + entry))
                {
                    String[] filePaths = Directory.GetFiles((path + "\\" + entry), "*", SearchOption.AllDirectories);
                    foreach (String file in filePaths)
                    {
                        // The watched path is removed and backslashes become slashes. For example,
                        // with path C:\res, C:\res\client\a.lua becomes /client/a.lua, keeping a
                        // leading slash.
                        String fixedSrc = file.Replace(path, "").Replace("\\", "/");
                        bool pass = false;
                        // An XmlElement enumerates its child nodes, so this scans the folder's
                        // exception children. A file is skipped if its src starts with an
                        // exception's path. Because of the leading slash, an exception for
                        // client\old must be written as /client/old.
                        foreach (XmlElement exceptionElement in element.OfType<XmlElement>())
                        {
                            if ((exceptionElement.Name == "exception") && fixedSrc.StartsWith(exceptionElement.GetAttribute("path")))
                            {
                                pass = true;
                                break;
                            }
                        }

                        if (!pass)
                        {
                            Console.WriteLine("Found file: {0}", file);
                            XmlElement fileElement = meta.CreateElement(type);
                            fileElement.SetAttribute("src", fixedSrc);
                            Console.WriteLine("Adding {0} file: {1}", type, fixedSrc);
                            if (type == "script")
                            {
                                // Script entries always get a type attribute, taken from
                                // script-type, and it is empty if that is absent. Download is
                                // copied onto file entries only when the folder sets it.
                                fileElement.SetAttribute("type", element.GetAttribute("script-type"));
                            }
                            else if (type == "file")
                            {
                                if (element.HasAttribute("download"))
                                {
                                    fileElement.SetAttribute("download", element.GetAttribute("download"));
                                }
                            }
                            elements.Add(fileElement);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// This reads the fields set by parseConfig, so it must run after that call within the same
        /// build.
        /// </summary>
        public XmlElement createInfoNode()
        {
            XmlElement info = meta.CreateElement("info");
            info.SetAttribute("author", resourceAuthor);
            info.SetAttribute("version", resourceVersion);
            info.SetAttribute("type", resourceType);
            return info;
        }
    }
}
