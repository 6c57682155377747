/*
 * Loads a product catalog from one XML file into in-memory lists of Product and Group objects,
 * which Query serves. The first Query call, made while the source is opened and the file exists,
 * streams the file once with an XmlTextReader. Parse looks up each element name in a table of
 * handlers, and the group and article handlers call Parse again for their children, so the
 * enclosing object travels down the nesting. Dimension, voltage, current and weight texts are
 * turned into numbers, with millimetre lengths scaled to metres. After reading, groups that no
 * article reached are pruned, and user-defined groups, held in their own list, are merged into the
 * loaded groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Data;
using LorsaRa.Products;

namespace BuildingDesign.Velnora.DatabaseEditor
{
    /// <summary>
    /// Query, Open, Close and the user-group methods serialize on _syncLock.
    /// </summary>
    public class TalratixDataSource : DataSource
    {
        /// <summary>
        /// Per-load caches. DoRead creates a fresh instance for each read, so cached values are
        /// shared only within one load.
        /// </summary>
        class ParsingContext
        {
            public ParsingContext()
            {
                UriCache = new Dictionary<string, IUri>();
                InvariantValueCache = new Dictionary<string, InvariantValue<string>>();
            }
            public Dictionary<string, IUri> UriCache { get; private set; }
            public Dictionary<string, InvariantValue<string>> InvariantValueCache { get; private set; }
        }

        public TalratixDataSource(string fileName)
        {
            _fileName = fileName;

            // Maps an element name to the handler Parse invokes when the reader sits on that
            // element's start tag. Each handler gets the reader, the enclosing object (a Group, a
            // Product, or null at top level) and the per-load context.
            _parsers = new Dictionary<string, Action<XmlTextReader, object, ParsingContext>>();
            // DoubleTryParseEx tries these in this order, so the first culture that accepts a text
            // decides its value.
            _doubleParsingCultures = new[]
            {
                     CultureInfo.GetCultureInfo("cs"),
                     CultureInfo.GetCultureInfo("en"),
                     CultureInfo.GetCultureInfo("de"),
            };

            // The catalog element is not registered here, because Parse handles it inline to read
            // the export date.
            AddParser(ParseGroup, _groupName);
            AddParser(ParseArticle, _articleName);
            AddParser(ParseBaseData, _baseDataName);
            AddParser(ParseProperties, _propertiesName);
            AddParser(ParseAttributes, _attributesName);
            AddParser(ParseUrls, _urlName);
            AddParser(ParseSet, _setName);

            _favoritedProductCatalogNumbers = new SortedSet<string>();
            _userGroups = new List<Group>(); 
            _productTypeNames = new Dictionary<string, string>();
        }

        #region Properties

        public override string Name
        {
            get { return "DataSource"; }
        }

        public override Version Version
        {
            get { return new Version(); }
        }

        public string FileName { get { return _fileName; } }

        /// <summary>
        /// Filled from the catalog element's exportdatetime while loading, and left at its default
        /// until then.
        /// </summary>
        public DateTime PublicationDate { get { return _publicationDate; } }

        /// <summary>
        /// Set from the file during loading and cleared by Close.
        /// </summary>
        public string Language { get; private set; }

        #endregion // Properties

        #region Methods

        public override IQueryable<T> Query<T>()
        {
            // Loading happens once, under the lock, and a null _groups means nothing has been read
            // yet. If the source is not available at that moment, the lists are created empty and
            // stay that way on later calls, because _groups is no longer null.
            lock (_syncLock)
            {
                if (_groups == null)
                {
                    _unusedGroups = new List<Group>();
                    _groups = new List<Group>();
                    _products = new List<Product>();

                    if (IsAvailable)
                    {
                        using (XmlTextReader reader = new XmlTextReader(FileName))
                        {
                            // Stops the reader from resolving external DTDs or entities that the
                            // file references.
                            reader.XmlResolver = null;
                            DoRead(reader);
                        }
                    }

                    // User groups added before this first load join the groups read from the file.
                    _groups.AddRange(_userGroups);
                }

                // Product is tested first, so a T that both types can be assigned to, such as
                // object, yields the products. Any other T throws.
                if (typeof(T).IsAssignableFrom(typeof(Product)))
                    return _products.AsQueryable() as IQueryable<T>;

                if (typeof(T).IsAssignableFrom(typeof(Group)))
                    return _groups.AsQueryable() as IQueryable<T>;

                throw new InvalidOperationException(string.Format("Unsupported item type: {0}", typeof(T).Name));
            }
        }

        public void Open()
        {
            // A repeated call returns before taking the lock and raises no change notification.
            if (_isOpened)
                return;

            lock (_syncLock)
            {
                _isOpened = true;
                OnPropertyChanged("IsAvailable", null, null);
            }
        }

        public void Close()
        {
            if (!_isOpened)
                return;

            lock (_syncLock)
            {
                // The loaded lists are left as they are. Only Language and the open flag are
                // reset.
                Language = null;
                _isOpened = false;
                OnPropertyChanged("IsAvailable", null, null);
            }
        }

        public void AddUserDefinedGroup(Group group)
        {
            ValidationHelper.ValidateNonNullArgument(group, _groupName);
            lock (_syncLock)
            {
                // Adding the same group twice has no effect. Before the first Query call the group
                // is only stored in _userGroups, and Query adds it to the groups on loading.
                if (_userGroups.Contains(group))
                    return;

                _userGroups.Add(group);
                if (_groups != null)
                    _groups.Add(group);
            }
        }

        public void RemoveUserDefinedGroup(Group group)
        {
            ValidationHelper.ValidateNonNullArgument(group, _groupName);
            lock (_syncLock)
            {
                if (!_userGroups.Contains(group))
                    return;

                // Query also loads the file if it has not been read yet, which guarantees _groups
                // is non-null for the Remove below. The lock is re-entrant, so calling Query here
                // is allowed. Each product that holds the group gets a new groups array without
                // it.
                foreach (Product p in Query<Product>())
                {
                    if (p.Groups != null && p.Groups.Contains(group))
                        p.Groups = p.Groups.Except(group).ToArray();
                }

                _userGroups.Remove(group);
                _groups.Remove(group);
            }
        }

        public void AddProduct(Product product)
        {
            ValidationHelper.ValidateNonNullArgument(product, "product");
            // Query must have run first, because _products is created there.
            _products.Add(product);
        }

        public static void AddImageAppearance(object owner,
                                              IMultiCulture<string> name,
                                              IUri uri,
                                              string tag)
        {
            // Owners other than Product are ignored.
            if (owner is Product)
            {
                ImageAppearance imageAppearance = new ImageAppearance(name, tag, uri);
                (owner as Product).Appearances.Add(imageAppearance);
            }
        }

        public static string GetLocalizedFileName(string fileName, string countryCode)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(fileName, "fileName");
            ValidationHelper.ValidateNonNullOrEmptyArgument(countryCode, "language");
            // Example: "data.xml" with "de" gives "data.xml.de".
            return fileName + "." + countryCode;
        }

        /// <summary>
        /// Loads a fixed file, then downloads one file per catalog number from the configured root
        /// URL into a local folder. It writes the numbers whose download succeeded to a text file,
        /// one per line.
        /// </summary>
        public static void ParseXMLFile()
        {
            string talratixDataFilename = "d:\\sts.xml";
            TalratixDataSource dataSource = new TalratixDataSource(talratixDataFilename);
            dataSource.Open();
            var luminaires = dataSource.Query<Product>().ToArray();

            // Takes the distinct internal ids, drops nulls, lowercases them and sorts them, so the
            // downloads and the output file follow that order.
            var catalogNumbers = (from p in luminaires select p.Value(Helper.InternalIdProperty)).Distinct().ToList().NonNull().Select(cn => cn.ToLower()).ToList();
            catalogNumbers.Sort();

            var missingCatalogNumbers = new List<string>();

            using (var wc = DeploymentManager.Instance.CreateWebClient())
            {
                string root = Properties.Settings.Default.TalratixLdtUrl;

                foreach (string cn in catalogNumbers)
                {
                    string url;

                    url = root + cn + ".ldt";
                    string url2 = root + "l_" + cn + ".ldt";
                    string localPath = @"D:/TalratixLDT/" + cn + ".ldt";
                    // A download under 1000 bytes counts as a miss. The second attempt uses the
                    // same name with an "l_" prefix, and if that is still under 1000 bytes, the
                    // file is deleted and its local path recorded.
                    wc.DownloadFile(url, localPath);
                    long fileLength = new FileInfo(localPath).Length;
                    if (fileLength < 1000)
                        wc.DownloadFile(url2, localPath);
                    fileLength = new FileInfo(localPath).Length;
                    if (fileLength < 1000)
                    {
                        System.IO.File.Delete(localPath);
                        missingCatalogNumbers.Add(localPath);
                    }
                }

            }

            var list = new List<string>();
            foreach (var cn in catalogNumbers)
            {
                // missingCatalogNumbers holds local paths, not ids, so the path is rebuilt the
                // same way for the lookup.
                if (!missingCatalogNumbers.Contains(@"D:/TalratixLDT/" + cn + ".ldt"))
                    list.Add(cn);
            }

            System.IO.File.WriteAllLines(@"D:/Luminaires.txt", list.ToArray());
        }

        #endregion

        #region Protected methods

        protected override bool GetIsAvailable()
        {
            // Requires Open to have been called, a non-empty file name and an existing file. Query
            // reads the file only when all three hold.
            return _isOpened && !string.IsNullOrEmpty(FileName) && File.Exists(FileName);
        }

        #endregion // Protected methods

        #region Private methods

        private void SetProductTypeName(string id, string name)
        {
            _productTypeNames[id] = name;
        }

        /// <summary>
        /// Handles the node the reader is on and tells the caller's loop whether to keep reading.
        /// It returns false on the end tag named parentNodeName or when a handler throws, and true
        /// otherwise. Other end tags, text and unregistered elements are passed over. The group and
        /// article handlers loop over this method for their children, which is how the nesting is
        /// walked.
        /// </summary>
        private bool Parse(XmlTextReader reader, ref object parent, string parentNodeName, ParsingContext parsingContext)
        {
            XmlNodeType nodeType = reader.NodeType;
            if (nodeType == XmlNodeType.EndElement)
            {
                // With a null parentNodeName, as at top level in DoRead, no end tag stops the
                // loop.
                if (!string.IsNullOrEmpty(parentNodeName) && string.Equals(reader.Name, parentNodeName))
                    return false;  // parent node's end-element check

                return true;
            }

            string nodeName = reader.Name;
            Action<XmlTextReader, object, ParsingContext> parseMethod;
            if (_parsers.TryGetValue(nodeName, out parseMethod))
            {
                try
                {
                    parseMethod(reader, parent, parsingContext);
                }
                catch (Exception exception)
                {
                    // Nulling the caller's parent through ref is what discards a half-read
                    // article, because ParseArticle sees null and does not add it. The exception
                    // goes to the application log instead of propagating.
                    parent = null;
                    ApplicationLog.Instance.AddException(exception);
                    return false;
                }
            }
            else if (string.Equals(nodeName, _catalogName))
            {
                // This parse sits outside the try, so a date text that DateTime.Parse rejects
                // propagates out of DoRead and Query.
                string exportDateTime = reader.GetAttribute("exportdatetime");
                if (!string.IsNullOrEmpty(exportDateTime))
                    _publicationDate = DateTime.Parse(exportDateTime, CultureInfo.InvariantCulture);
            }

            return true;
        }

        /// <summary>
        /// Builds a Group from the title and desc attributes and hangs it under the enclosing Group
        /// or on the top-level list. The group counts as unused until an article beneath it claims
        /// it. Equal title or description texts share one InvariantValue through the per-load
        /// cache.
        /// </summary>
        private void ParseGroup(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {
            string title = reader.GetAttribute("title");
            string nameDescription = reader.GetAttribute("desc");
            string uid = reader.GetAttribute("id");

            InvariantValue<string> name = null;
            InvariantValue<string> description = null;

            if (!string.IsNullOrEmpty(title))
                name = (InvariantValue<string>)CreateInvariantValue(parsingContext, title);

            if (!string.IsNullOrEmpty(nameDescription))
                description = (InvariantValue<string>)CreateInvariantValue(parsingContext, nameDescription);

            object groupObject = new Group(name, description);
            Group group = groupObject as Group;

            if (parent is Group)
                (parent as Group).Children.Add(group);
            else
                _groups.Add(group);

            _unusedGroups.Add(group);

            // groupObject, not group, is passed by ref, so a failing child handler nulls only this
            // local while the group stays attached.
            while (reader.Read())
            {
                if (Parse(reader, ref groupObject, _groupName, parsingContext)) // child nodes' parsing recursion
                    continue;

                break;
            }

            // After a normal stop the reader is on the group end tag and this returns at once.
            // After a failed child it skips ahead to the next group end tag.
            ReadUntilEndOfElement(reader, _groupName);
        }

        /// <summary>
        /// Reads an article's children into a new Product, then links it to the enclosing group and
        /// adds it to _products. An article at top level is added without groups.
        /// </summary>
        private void ParseArticle(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {
            object product = new Product(0);
            while (reader.Read())
            {
                if (Parse(reader, ref product, _articleName, parsingContext)) // child nodes' parsing recursion
                    continue;

                break;
            }

            ReadUntilEndOfElement(reader, _articleName);

            Product p = product as Product;
            // Null here means a child handler threw. The article is dropped, and the reader has
            // already moved past its end tag.
            if (p == null)
                return;

            if (parent is Group)
            {
                Group group = parent as Group;
                // The group is appended to any groups already stored, so the array grows in
                // reading order.
                if (p.Groups == null)
                    p.SetValueFast(LorsaRa.Products.Helper.GroupsProperty, new Group[] { group });
                else
                    p.SetValueFast(LorsaRa.Products.Helper.GroupsProperty, p.Groups.Concat(new Group[] { group }).ToArray());
                // Walking the Parent chain marks the group and every ancestor as used, so the
                // pruning in DoRead keeps the whole path to this article.
                while (group != null)
                {
                    _unusedGroups.Remove(group);
                    group = group.Parent;
                }
            }

            _products.Add(p);
        }

        /// <summary>
        /// Reads until the basedata end tag and ignores other end tags. For description and
        /// catalognr it steps onto the following node and stores its value. ean and productgroup
        /// are stepped over the same way.
        /// </summary>
        private void ParseBaseData(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {

            Product product = parent as Product;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (string.Equals(reader.Name, _baseDataName))
                        break;
                }
                else if (string.Equals(reader.Name, _descriptionName))
                {
                    reader.Read();
                    string value = reader.Value;
                    if (!string.IsNullOrEmpty(value))
                        product.Name = (InvariantValue<string>)CreateInvariantValue(parsingContext, string.Intern(value));
                }
                else if (string.Equals(reader.Name, "ean"))
                {
                    reader.Read(); // value
                }
                else if (string.Equals(reader.Name, "productgroup"))
                {
                    reader.Read(); // value
                }
                else if (string.Equals(reader.Name, "catalognr"))
                {
                    reader.Read(); // value
                    product.SetValue(Helper.InternalIdProperty, reader.Value);
                }
            }
        }

        /// <summary>
        /// Reads property elements until the properties end tag and maps the listed names to Width,
        /// Depth, Height and Weight. CreateDimension scales each dimension by its unit attribute.
        /// Other properties are stepped over.
        /// </summary>
        private void ParseProperties(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {
            Product product = parent as Product;

            // Set once NtoLaenge has been seen in this block, which sends a later NtoBreite into
            // Depth. Either order ends the same. NtoBreite 300 mm then NtoLaenge 600 mm gives
            // Width 0.3, which NtoLaenge moves to Depth before writing Width 0.6. NtoLaenge first
            // gives Width 0.6, and NtoBreite then writes Depth 0.3.
            bool lenghtSet = false;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (string.Equals(reader.Name, _propertiesName))
                        break;
                    continue;
                }

                if (string.Equals(reader.Name, "property"))
                {
                    string propertyName = reader.GetAttribute("name");
                    if (string.Equals(propertyName, "NtoLaenge"))
                    {
                        string unitName = reader.GetAttribute("unit");
                        // The two reads leave the reader on the node whose Value holds the number.
                        // Every branch below relies on this same layout.
                        reader.Read(); // [text]
                        reader.Read(); // value
                        lenghtSet = true;

                        if (product.Contains(LorsaRa.Products.Helper.WidthProperty))
                            product.SetValueFast(LorsaRa.Products.Helper.DepthProperty, product.GetValue(LorsaRa.Products.Helper.WidthProperty, true));

                        // CreateDimension throws NotSupportedException for a unit that UnitRatio
                        // does not list, including a missing unit attribute, and Parse then drops
                        // the whole article.
                        product.SetValueFast(LorsaRa.Products.Helper.WidthProperty, CreateDimension(reader.Value, unitName));
                        lenghtSet = true;
                        continue;
                    }
                    else if (string.Equals(propertyName, "NtoBreite"))
                    {
                        string unitName = reader.GetAttribute("unit");

                        reader.Read();  // [text]
                        reader.Read();  // value

                        DynamicProperty property = (lenghtSet ? LorsaRa.Products.Helper.DepthProperty : LorsaRa.Products.Helper.WidthProperty);
                        product.SetValueFast(property, CreateDimension(reader.Value, unitName));
                        continue;
                    }
                    else if (string.Equals(propertyName, "Nettotiefe"))
                    {
                        string unitName = reader.GetAttribute("unit");
                        reader.Read(); // [text]
                        reader.Read(); // value

                        product.SetValueFast(LorsaRa.Products.Helper.DepthProperty, CreateDimension(reader.Value, unitName));
                        continue;
                    }
                    else if (string.Equals(propertyName, "NtoHoehe"))
                    {
                        string unitName = reader.GetAttribute("unit");
                        reader.Read(); // [text]
                        reader.Read(); // value

                        product.SetValueFast(LorsaRa.Products.Helper.HeightProperty, CreateDimension(reader.Value, unitName));
                        continue;
                    }
                    else if (string.Equals(propertyName, "NtoDurchm"))
                    {
                        reader.Read(); // [text]
                        reader.Read(); // value
                        continue;
                    }
                    else if (propertyName.StartsWith("NtoGewicht"))
                    {
                        // Called for its unit check: an unlisted unit throws and drops the
                        // article. The weight is stored as parsed, without scaling.
                        UnitRatio(reader);
                        reader.Read(); // [text]
                        reader.Read(); // value

                        // ParseWeight uses only the Czech culture, so a text it cannot parse
                        // becomes 0.
                        double weight = ParseWeight(reader.Value);
                        product.SetValueFast(LorsaRa.Products.Helper.WeightProperty, weight);
                        continue;
                    }
                    else if (!string.IsNullOrEmpty(reader.Name))
                    {
                        reader.Read(); // [text]
                        reader.Read(); // value
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Walks attribute elements until the attributes end tag and hands each one to
        /// ParseAttributeValue, which picks the target property by its unique-id.
        /// </summary>
        private void ParseAttributes(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {
            Product product = parent as Product;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (string.Equals(reader.Name, _attributesName))
                        break;
                    continue;
                }

                if (string.Equals(reader.Name, "attribute"))
                {
                    ParseAttributeValue(reader, product);
                }
            }
        }

        /// <summary>
        /// Every branch steps two nodes so the reader ends on the value, as in ParseProperties.
        /// </summary>
        private void ParseAttributeValue(XmlTextReader reader, Product product)
        {
            string uid = reader.GetAttribute("unique-id");
            if (string.Equals(uid, "129")) // Breite
            {
                // UnitRatio runs before the value is read, so the element needs a listed unit
                // attribute even when the text carries its own suffix. Otherwise it throws and the
                // article is dropped.
                double unitRatio = UnitRatio(reader);
                reader.Read(); // [text]
                reader.Read(); // value

                // Filled only when no width exists yet, so a width from an earlier properties
                // block or an earlier attribute wins.
                if (!product.Contains(LorsaRa.Products.Helper.WidthProperty))
                    product.SetValueFast(LorsaRa.Products.Helper.WidthProperty, ParseDimension(reader.Value, unitRatio));

                return;
            }
            else if (uid == "184") // Höhe
            {
                double unitRatio = UnitRatio(reader);
                reader.Read(); // [text]
                reader.Read(); // value

                if (!product.Contains(LorsaRa.Products.Helper.HeightProperty))
                    product.SetValueFast(LorsaRa.Products.Helper.HeightProperty, ParseDimension(reader.Value, unitRatio));
                return;
            }
            else if (string.Equals(uid, "211")) // Durchmesser (Nutzquerschnitt)
            {
                double unitRatio = UnitRatio(reader);
                reader.Read(); // [text]
                reader.Read(); // value

                // This id also targets Width, under the same keep-first rule.
                if (!product.Contains(LorsaRa.Products.Helper.WidthProperty))
                    product.SetValueFast(LorsaRa.Products.Helper.WidthProperty, ParseDimension(reader.Value, unitRatio));
                return;
            }
            else if (string.Equals(uid, "256")) // Bemessungsspannung
            {
                reader.Read(); // [text]
                reader.Read(); // value

                // Parsed with the Czech culture. ParseVoltage also handles a trailing V.
                product.SetValueFast(LorsaRa.Products.Helper.RatedVoltageProperty, ParseVoltage(reader.Value, _cultureInfo));
                return;
            }
            else if (uid == "291") // Schutzart
            {
                reader.Read(); // [text]
                reader.Read(); // value
                product.SetValueFast(LorsaRa.Products.Helper.IPCodeProperty, string.Intern(reader.Value));
                return;
            }
            else if (string.Equals(uid, "305")) // Nennstrom / Schmelzsicherung
            {
                reader.Read(); // [text]
                reader.Read(); // value
                product.SetValueFast(LorsaRa.Products.Helper.RatedCurrentProperty, ParseCurrent(reader.Value));
                return;
            }
            else if (uid == "312") // Maximale Leiterquerschnitt pro Pol
            {
                double unitRatio = UnitRatio(reader);
                reader.Read(); // [text]
                reader.Read(); // value
                // Stored in Depth, under the same keep-first rule.
                if (!product.Contains(LorsaRa.Products.Helper.DepthProperty))
                    product.SetValueFast(LorsaRa.Products.Helper.DepthProperty, ParseDimension(reader.Value, unitRatio));
                return;
            }
            else
            {
                reader.Read(); // [text]
                reader.Read(); // value
            }
        }

        private void ParseSet(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {
        }

        private void ParseUrls(XmlTextReader reader, object parent, ParsingContext parsingContext)
        {
            string type;
            string title;
            string url;
            string checkSum;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (string.Equals(reader.Name, _urlName))
                        return;

                    continue;
                }

                if (string.Equals(reader.Name, "url"))
                {
                    title = reader.GetAttribute("title");
                    if (title != null)
                        title = string.Intern(title);
                    type = reader.GetAttribute("typ");
                    if (type != null)
                        type = string.Intern(type);

                    reader.Read();
                    checkSum = reader.GetAttribute("checksum");
                    reader.Read();
                    url = reader.Value;
                }
            }
        }

        /// <summary>
        /// Drives the top-level read with a null parent, so groups found there go to _groups.
        /// Language is taken from the first node that carries a non-empty language attribute.
        /// Parse's result is ignored here, so reading continues to the end of the file even after a
        /// failed element.
        /// </summary>
        private void DoRead(XmlTextReader reader)
        {
            ParsingContext parsingContext = new ParsingContext();

            object parent = null;

            while (reader.Read())
            {
                if (string.IsNullOrEmpty(Language))
                    Language = reader.GetAttribute("language");

                Parse(reader, ref parent, null, parsingContext);
            }

            // Unused groups are removed from the top level here, and the loop below detaches
            // nested ones from their parents. The tree is flattened into an array first, so
            // Children can be changed while iterating.
            _groups.Remove(_unusedGroups);

            var groups = _groups.SelectMany(g => g.ThisAndAllChildren()).ToArray();
            foreach (var g in groups)
            {
                if (_unusedGroups.Contains(g) && g.Parent != null)
                    g.Parent.Children.Remove(g);
            }
        }

        private void AddParser(Action<XmlTextReader, object, ParsingContext> parseMethod, string name)
        {
            // Dictionary.Add throws on a repeated element name, so each name has exactly one
            // handler.
            _parsers.Add(name, parseMethod);
        }

        /// <summary>
        /// Unparseable text gives 0 without checking the unit. Otherwise the number is scaled by
        /// UnitRatio, so "600" with unit mm gives 0.6. An unlisted unit throws.
        /// </summary>
        private double CreateDimension(string value, string unit)
        {
            double doubleValue = 0;
            if (!DoubleTryParseEx(value, out doubleValue))
                return 0;

            return doubleValue * UnitRatio(unit);
        }

        private double ParseTemperature(string value, string unit)
        {
            double doubleValue = 0;
            if (!double.TryParse(value, NumberStyles.Any, _cultureInfo, out doubleValue))
                return 0;

            if (unit == "°C")
                doubleValue += TalratixDataSource.CelciumToKelvinOffset;

            return doubleValue;
        }

        private double ParseCUWeight(string value, string unit)
        {
            double doubleValue = 0;
            if (!double.TryParse(value, NumberStyles.Any, _cultureInfo, out doubleValue))
                return 0;

            if (unit == "g" || unit == "gr." || unit == "г." || unit == "г")
                doubleValue *= 0.001;

            return doubleValue;
        }

        private double ParseCUWeightPerKM(string value, string unit)
        {
            double doubleValue = 0;
            if (!double.TryParse(value, NumberStyles.Any, _cultureInfo, out doubleValue))
                return 0;

            if (unit == "kg/km" || unit == "кг/км" || unit == "Kg/Km")
                doubleValue *= 0.001;

            return doubleValue;
        }

        private double ParsePowerValue(string value, string unit)
        {
            double doubleValue = 0;
            if (!double.TryParse(value, NumberStyles.Any, _cultureInfo, out doubleValue))
                return 0;

            return doubleValue;
        }

        private double ParseVolumeFlow(string value, string unit)
        {
            double doubleValue = 0;
            if (!double.TryParse(value, NumberStyles.Any, _cultureInfo, out doubleValue))
                return 0;

            if (unit == "m³/h")
                doubleValue = doubleValue / 3600;

            return doubleValue;
        }

        /// <summary>
        /// Looks for a unit suffix in the text before falling back to the attribute's ratio. For
        /// example, "25 mm" finds mm at index 3, parses the trimmed "25" and returns 0.025. "2,5
        /// mm²" returns 0.0000025, and "40" with a ratio of 0.001 returns 0.04. Text that parses in
        /// none of these ways gives 0.
        /// </summary>
        private double ParseDimension(string stringValue, double unitRatio)
        {
            double dimension = 0;
            // mm² is checked first because "mm" also occurs inside "mm²", which would otherwise be
            // scaled by 0.001 only. Requiring idx > 0 leaves text that starts with the unit to the
            // later checks.
            int idx = stringValue.IndexOf("mm²");
            if (idx > 0 && DoubleTryParseEx(stringValue.Substring(0, idx), out dimension))
                return dimension * 0.001 * 0.001;

            idx = stringValue.IndexOf("mm");
            if (idx > 0 && DoubleTryParseEx(stringValue.Substring(0, idx), out dimension))
                return dimension * 0.001;

            // Reached only when no mm match parsed. A bare m suffix is taken as metres, and the
            // number is returned unscaled.
            idx = stringValue.IndexOf("m");
            if (idx > 0 && DoubleTryParseEx(stringValue.Substring(0, idx), out dimension))
                return dimension;

            if (DoubleTryParseEx(stringValue, out dimension))
                return dimension * unitRatio;

            return 0;
        }

        /// <summary>
        /// Returns 0 for a null text or culture. A text that parses as it is wins. Otherwise one
        /// trailing V is cut and the rest trimmed, so "230 V" gives 230.
        /// </summary>
        public static double ParseVoltage(string stringValue, CultureInfo culture)
        {
            double volatge;

            if (stringValue == null || culture == null)
                return 0d;

            if (double.TryParse(stringValue, NumberStyles.Any, culture, out volatge))
                return volatge;

            if (stringValue.EndsWith("V"))
                stringValue = stringValue.Substring(0, stringValue.Length - 1).Trim();

            if (double.TryParse(stringValue, NumberStyles.Any, culture, out volatge))
                return volatge;

            return 0d;
        }

        /// <summary>
        /// "16A" finds A at index 2 and parses "16". With no A, or with A first, the whole text is
        /// parsed. A failed parse leaves 0, because TryParse sets its output to 0.
        /// </summary>
        private double ParseCurrent(string stringValue)
        {
            double current = 0;
            int idx = stringValue.IndexOf("A");
            if (idx > 0)
                double.TryParse(stringValue.Substring(0, idx), NumberStyles.Any, _cultureInfo, out current);
            else
                double.TryParse(stringValue, NumberStyles.Any, _cultureInfo, out current);

            return current;
        }

        private double ParseWeight(string stringValue)
        {
            double current = 0;

            double.TryParse(stringValue, NumberStyles.Any, _cultureInfo, out current);

            return current;
        }

        /// <summary>
        /// Trims the text, then tries the cultures in order. Because the Czech culture comes first,
        /// "1,5" is read with a decimal comma as 1.5 before the English culture could treat the
        /// comma as a group separator.
        /// </summary>
        private bool DoubleTryParseEx(string text, out double value)
        {
            text = text.Trim();
            foreach (var cultureInfo in _doubleParsingCultures)
            {
                if (double.TryParse(text, NumberStyles.Any, cultureInfo, out value))
                    return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Returns the cached instance for an equal string, so within one load all equal texts
        /// share one InvariantValue.
        /// </summary>
        private static InvariantValue<string> CreateInvariantValue(ParsingContext parsingContext, string value)
        {
            InvariantValue<string> result = null;
            if (parsingContext.InvariantValueCache.TryGetValue(value, out result))
                return result;

            result = new InvariantValue<string>(value);
            parsingContext.InvariantValueCache[value] = result;
            return result;
        }

        private static void AddImageAppearance(object owner,
                                               string name,
                                               string path,
                                               string checkSum,
                                               string tag,
                                               ParsingContext parsingContext)
        {
        }

        private static void AddDataSheet(object owner, string name, string path, string checkSum, ParsingContext parsingContext)
        {
        }

        private static void AddDataSheet(object owner, InvariantValue<INamedUri> dataSheet, ParsingContext parsingContext)
        {
            if (owner is DynamicProperties)
            {
                List<IMultiCulture<INamedUri>> lst = LorsaRa.Products.Helper.DataSheetUris((owner as DynamicProperties)) as List<IMultiCulture<INamedUri>>;
                if (lst == null)
                {
                    lst = new List<IMultiCulture<INamedUri>>(2);
                    lst.Add(dataSheet);
                    LorsaRa.Products.Helper.SetDataSheetUris(owner as DynamicProperties, lst);
                }
                else
                    lst.Add(dataSheet);
            }
        }

        /// <summary>
        /// Trims the unit attribute. A missing attribute passes null on, and the string overload
        /// rejects it.
        /// </summary>
        private static double UnitRatio(XmlReader reader)
        {
            string unitName = reader.GetAttribute("unit");
            if (unitName != null)
                unitName = unitName.Trim();

            return UnitRatio(unitName);
        }

        /// <summary>
        /// Maps millimetres to 0.001 and square millimetres to 0.000001, so dimensions come out in
        /// metres and square metres. The kg spellings map to 1. Both Latin and Cyrillic spellings
        /// are accepted. Any other name, null included, throws NotSupportedException.
        /// </summary>
        private static double UnitRatio(string unitName)
        {
            if (unitName == "mm" || unitName == "мм")
                return 0.001;
            else if (unitName == "mm²" || unitName == "мм²")
                return 0.001 * 0.001;
            else if (unitName == "kg" || unitName == "кг")
                return 1;
            else if (unitName == "kg." || unitName == "кг.")
                return 1;

            throw new NotSupportedException(string.Format("Unknown unit name: {0}", unitName));
        }

        /// <summary>
        /// Returns at once when the reader is on any end tag, which is where the child loops leave
        /// it after a normal stop. Otherwise it reads forward to the next end tag named
        /// elementName, or to the end of the file.
        /// </summary>
        private static void ReadUntilEndOfElement(XmlTextReader reader, string elementName)
        {
            if (reader.NodeType == XmlNodeType.EndElement)
                return;

            do
            {
                if (reader.NodeType == XmlNodeType.EndElement && string.Equals(reader.Name, elementName))
                    break;
            }
            while (reader.Read());
        }

        #endregion // Private methods

        #region Fields

        private string _fileName;
        /// <summary>
        /// Guards loading, the open flag and the user-group lists.
        /// </summary>
        private object _syncLock = new object();

        private const string FavoritedProductsFileName = "FavoritedProducts.db";
        private const string UserGroupsFileName = "UserProductGroups.db";

        /// <summary>
        /// The single culture used by ParseVoltage, ParseCurrent and ParseWeight.
        /// </summary>
        private CultureInfo _cultureInfo = new CultureInfo("cs");

        private CultureInfo[] _doubleParsingCultures;

        /// <summary>
        /// Null until the first Query, and that null is the not-yet-loaded marker.
        /// </summary>
        private List<Group> _groups;
        /// <summary>
        /// Groups that no article has reached yet. This list is filled and pruned during DoRead.
        /// </summary>
        private List<Group> _unusedGroups;
        /// <summary>
        /// User-defined groups, kept apart so that Query can merge them into the groups when it
        /// loads.
        /// </summary>
        private List<Group> _userGroups;
        private List<Product> _products;
        private DateTime _publicationDate;
        private Dictionary<string, Action<XmlTextReader, object, ParsingContext>> _parsers;
        private List<Product> _emptyProducts = new List<Product>();
        private SortedSet<string> _favoritedProductCatalogNumbers;
        private Dictionary<string, string> _productTypeNames;

        /// <summary>
        /// Set by Open and cleared by Close. GetIsAvailable requires it.
        /// </summary>
        private bool _isOpened;

        #endregion

        #region Constants

        /// <summary>
        /// Element names that Parse and the handlers compare against. The comparisons are ordinal
        /// and case-sensitive.
        /// </summary>
        private const string _catalogName = "catalog";
        private const string _groupName = "group";
        private const string _articleName = "article";
        private const string _baseDataName = "basedata";
        private const string _propertiesName = "properties";
        private const string _descriptionName = "description";
        private const string _attributesName = "attributes";
        private const string _setName = "set";
        private const string _urlName = "urls";

        private const double CelciumToKelvinOffset = 273.15;

        #endregion // Constants
    }
}
