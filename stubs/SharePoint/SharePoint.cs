// Stand-in for SharePoint's server object model (Microsoft.SharePoint), which no registry serves
// and which can't run here: a site collection kept in memory, with only the members that the
// feature, the example and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeature
    {
        public object Parent { get; set; }
    }

    public class SPSite : IDisposable
    {
        internal SPSite(SPWebApplication webApplication)
        {
            ID = Guid.NewGuid();
            WebApplication = webApplication;
            RootWeb = new SPWeb();
        }

        public Guid ID { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPWeb RootWeb { get; private set; }

        // A template for each file of the web's List Template Gallery, with the fields that the file describes
        public SPListTemplateCollection GetCustomListTemplates(SPWeb web)
        {
            SPListTemplateCollection templates = new SPListTemplateCollection();
            foreach (SPListItem item in web.Lists["List Template Gallery"].Items)
            {
                XDocument schema = XDocument.Load(new MemoryStream(item.File.Content));
                templates.Add(new SPListTemplate(item.Title, schema.Descendants("Field").ToDictionary(f => (string)f.Attribute("Name"), f => (string)f.Attribute("Type"))));
            }
            return templates;
        }

        // The site stays usable, as a new SPSite of the same site collection would be on SharePoint
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb()
        {
            Lists = new SPListCollection(this);
            Lists.lists.Add(new SPDocumentLibrary(this, "List Template Gallery"));
        }

        public SPListCollection Lists { get; private set; }
        /// <summary>
        /// Nothing in this stub reads the flag; in SharePoint it decides whether updates are
        /// allowed during a GET request.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public void Dispose() { }
    }

    public class SPListCollection : IEnumerable
    {
        internal readonly List<SPList> lists = new List<SPList>();
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPList this[string title]
        {
            get
            {
                SPList list = lists.FirstOrDefault(l => l.Title == title);
                if (list == null)
                {
                    throw new ArgumentException("List '" + title + "' does not exist.");
                }
                return list;
            }
        }

        /// <summary>
        /// The description is ignored, and the returned Guid is new and identifies no list here,
        /// whereas SharePoint returns the new list's ID.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }
            lists.Add(new SPList(web, title, template.Fields));
            return Guid.NewGuid();
        }

        // A snapshot, so that a list can be deleted while the lists are enumerated
        public IEnumerator GetEnumerator()
        {
            return lists.ToArray().GetEnumerator();
        }
    }

    public class SPList
    {
        internal readonly List<SPListItem> items = new List<SPListItem>();
        internal readonly IDictionary<string, string> Fields;
        internal readonly SPWeb ParentWeb;

        internal SPList(SPWeb web, string title, IDictionary<string, string> fields)
        {
            ParentWeb = web;
            Title = title;
            Fields = fields;
        }

        public string Title { get; private set; }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this); }
        }

        public void Delete()
        {
            ParentWeb.Lists.lists.Remove(this);
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title)
            : base(web, title, new Dictionary<string, string> { { "Title", "Text" } })
        {
            RootFolder = new SPFolder(this);
        }

        public SPFolder RootFolder { get; private set; }
    }

    public class SPFolder
    {
        internal SPFolder(SPDocumentLibrary library)
        {
            Files = new SPFileCollection(library);
        }

        public SPFileCollection Files { get; private set; }
    }

    public class SPFileCollection
    {
        private readonly SPDocumentLibrary library;

        internal SPFileCollection(SPDocumentLibrary library)
        {
            this.library = library;
        }

        // The file shows as an item of the library, titled with the file's name without its extension
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            foreach (SPListItem old in library.Items)
            {
                if (old.File.Name == urlOfFile)
                {
                    if (!overwrite)
                    {
                        // This stub throws InvalidOperationException, where SharePoint throws an
                        // SPException.
                        throw new InvalidOperationException("A file named " + urlOfFile + " already exists.");
                    }
                    old.Delete();
                }
            }
            SPListItem item = new SPListItem(library);
            item["Title"] = Path.GetFileNameWithoutExtension(urlOfFile);
            item.File = new SPFile(urlOfFile, file);
            item.SystemUpdate();
            return item.File;
        }
    }

    public class SPFile
    {
        internal readonly string Name;
        internal readonly byte[] Content;

        internal SPFile(string name, byte[] content)
        {
            Name = name;
            Content = content;
        }

        // Add has stored the file already
        public void Update() { }
    }

    // A snapshot of the list's items, so that items can be deleted while looping over it
    public class SPListItemCollection : ReadOnlyCollection<SPListItem>
    {
        private readonly SPList list;

        internal SPListItemCollection(SPList list)
            : base(list.items.ToArray())
        {
            this.list = list;
        }

        // A new item, which joins the list when it is saved
        public SPListItem Add()
        {
            return new SPListItem(list);
        }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly SPList list;
        internal SPFile File;

        internal SPListItem(SPList list)
        {
            this.list = list;
        }

        public object this[string fieldName]
        {
            get
            {
                FieldType(fieldName);
                object value;
                values.TryGetValue(fieldName, out value);
                return value;
            }
            // A Boolean field holds a bool and a DateTime field a DateTime, whatever they are set with
            set
            {
                string type = FieldType(fieldName);
                if (value != null && type == "Boolean")
                {
                    value = Convert.ToBoolean(value);
                }
                else if (value != null && type == "DateTime")
                {
                    value = Convert.ToDateTime(value);
                }
                values[fieldName] = value;
            }
        }

        public string Title
        {
            get { return (string)this["Title"]; }
        }

        public SPWeb Web
        {
            get { return list.ParentWeb; }
        }

        public void SystemUpdate()
        {
            if (!list.items.Contains(this))
            {
                list.items.Add(this);
            }
        }

        public void Delete()
        {
            list.items.Remove(this);
        }

        private string FieldType(string fieldName)
        {
            string type;
            if (!list.Fields.TryGetValue(fieldName, out type))
            {
                throw new ArgumentException("Value does not fall within the expected range.", fieldName);
            }
            return type;
        }
    }

    public class SPListTemplate
    {
        internal readonly IDictionary<string, string> Fields;

        internal SPListTemplate(string name, IDictionary<string, string> fields)
        {
            Name = name;
            Fields = fields;
        }

        public string Name { get; private set; }
    }

    public class SPListTemplateCollection : Collection<SPListTemplate> { }
}
