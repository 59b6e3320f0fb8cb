/*
 * Builds database connection strings from an ordered list of entries and keeps those entries in
 * step with stored settings. Entries come either from an XML script, which ParseScript reads into
 * a build format, per-key setting defaults, entry definitions and bindings, or from a plain
 * "key=value;" string read by TryParse. ResetEntries copies values from a DBTypeSettings object
 * into the entries in a fixed sequence of passes. Build then renders the entries in Standard,
 * Formated or Conditional mode. Each entry's change event runs through Entry_EntryChanged, which
 * applies script bindings to show, hide or reset other entries. BeginUpdate/EndUpdate hold back
 * EntryListChanged while a batch of changes runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;



namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Ein Connection String Builder nach Microsoft Vorbild, welcher vom abgeleiteten Objekt geparsed und erstellt wird.
    /// </summary>
    public class ConnectionStringBuilder : IConnectionStringBuilder, IDisposable
    {
        /// <summary>
        /// Per-key setting data from the script's Settings element: default value, plus the Name
        /// and Type copied in from the matching Entries element. ResetEntries(null) reads the
        /// defaults from here, and bindings use it to find or create target entries. A duplicate
        /// key makes Dictionary.Add throw, which ends ParseScript at that point.
        /// </summary>
        private Dictionary<String, ConnStrEntrySetting> settingList = new Dictionary<string, ConnStrEntrySetting>();
        /// <summary>
        /// EntryChange bindings read from the script's Bindings element; Entry_EntryChanged looks
        /// them up by the key of the changed entry.
        /// </summary>
        private List<ConnStrEntryBinding> bindings = new List<ConnStrEntryBinding>();
        /// <summary>
        /// Starts as Standard, so a builder with no script, or a script without BuildFormat, just
        /// concatenates its entries; ParseScript disposes this instance and replaces it.
        /// </summary>
        private ConnStrBuildInfo buildInfo = new ConnStrBuildInfo(ConnStrBuildType.Standard);
        /// <summary>
        /// List order matters: it sets the output order in Standard mode, the order of the
        /// #ADDITIONAL# expansion, and which entry FirstOrDefault finds when keys repeat.
        /// </summary>
        private List<IConnectionStringEntry> entryList = new List<IConnectionStringEntry>();
        /// <summary>
        /// Taken by the add, remove, clear, Entries, TryParse and Build paths; the lookups
        /// FindEntry, FindEntrys and ContainsEntry read entryList without it.
        /// </summary>
        private object lockList = new object();
        /// <summary>
        /// Update State.
        /// </summary>
        private bool updateActive = false;
        /// <summary>
        /// Event bei Entry Changes
        /// </summary>
        public event EventHandler<ConnStringEntryEventArgs> EntryChanged;
        /// <summary>
        /// Event für die Änderung der EntryList.
        /// </summary>
        public event EventHandler EntryListChanged;

        /// <summary>
        /// Initialisiert ein neues Objekt ConnectionStringBuilder.
        /// </summary>
        public ConnectionStringBuilder()
        {
            // Marks a builder built without a script. The script constructor never sets -1, so its
            // DBTypeID stays 0 if parsing fails before the DBTypeID attribute is read.
            this.DBTypeID = -1;
        }

        /// <summary>
        /// Initialisiert ein neues Objekt ConnectionStringBuilder.
        /// </summary>
        public ConnectionStringBuilder(String script)
        {
            // Kept verbatim so ToScript returns the input even when parsing failed partway.
            this.script = script;
            // ParseScript swallows every exception, so a malformed script gives a partly filled
            // builder instead of a failed construction.
            this.ParseScript(script);
        }

        /// <summary>
        /// Readonly and empty for the parameterless constructor, so ToScript returns "" there.
        /// </summary>
        private readonly string script = "";

        /// <summary>
        /// Gibt das Skript zurück, aus dem der Builder erstellt wurde.
        /// </summary>
        public virtual string ToScript()
        {
            return this.script;
        }

        /// <summary>
        /// Gibt die DatenbankTypen-ID zurück.
        /// </summary>
        public virtual int DBTypeID { get; private set; }

        /// <summary>
        /// Gibt den aktuell erstellten ConnectionString zurück.
        /// </summary>
        public String ConnectionString => this.Build(false);

        /// <summary>
        /// Ermöglicht den Zugriff auf die Einträge der ConnectionString-Komponente.
        /// </summary>
        public IEnumerable<IConnectionStringEntry> Entries
        {
            // An iterator: nothing runs until enumeration starts, and the lock taken below stays
            // held until the enumeration ends or the enumerator is disposed.
            get
            {
                lock (this.lockList)
                {
                    // Iterates a ToList snapshot, so entries added or removed on the same thread
                    // during the loop don't break the enumeration; the lock is re-entrant for that
                    // thread.
                    foreach (IConnectionStringEntry entry in this.entryList.ToList())
                    {
                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// Fügt der Sammlung einen neuen Connection String Eintrag hinzu.
        /// </summary>
        public IConnectionStringEntry AddEntry(ConnStringEntryType type, String key, String parameterName)
        {
            // Delegates with an empty value; the entry is still appended and raises
            // EntryListChanged.
            return this.AddEntry(type, key, parameterName, "");
        }

        /// <summary>
        /// Fügt der Sammlung einen neuen Connection String Eintrag hinzu.
        /// </summary>
        public IConnectionStringEntry AddEntry(ConnStringEntryType type, String key, String parameterName, String value)
        {
            // Creates the concrete entry and returns it so the caller can set further properties,
            // such as Visible or Items, after it is already in the list.
            ConnectionStringEntry entry = new ConnectionStringEntry(type, key, parameterName, value);
            this.AddEntry(entry);

            return entry;
        }

        /// <summary>
        /// No duplicate check: a second entry with an existing key is appended, and key lookups
        /// then find only the first. Subscribing here is what lets bindings react to this entry's
        /// later changes.
        /// </summary>
        public void AddEntry(IConnectionStringEntry entry)
        {
            lock (this.lockList)
            {
                entry.EntryChanged += this.Entry_EntryChanged;
                entryList.Add(entry);
                this.OnEntryListChanged();
            }
        }

        /// <summary>
        /// Fügt der Sammlung einen bereich von neue Connection String Einträge hinzu.
        /// </summary>
        /// <param name="entries"></param>
        public void AddEntryRange(ICollection<IConnectionStringEntry> entries)
        {
            lock (this.lockList)
            {
                // Like AddEntry, every entry in the range is hooked to Entry_EntryChanged.
                foreach (IConnectionStringEntry entry in entries)
                    entry.EntryChanged += this.Entry_EntryChanged;
                // The range is appended in collection order, and a single EntryListChanged covers
                // the whole range.
                entryList.AddRange(entries);
                this.OnEntryListChanged();
            }
        }

        /// <summary>
        /// Findet einen Eintrag in der Entry List.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public IConnectionStringEntry FindEntry(String key)
        {
            // Exact, case-sensitive key match; returns the first match, or null when none exists.
            return this.entryList.FirstOrDefault(e => e.Key == key);
        }

        /// <summary>
        /// Findet einen bereich von Einträgen in der Entry list.
        /// </summary>
        /// <param name="types"></param>
        /// <returns></returns>
        public IEnumerable<IConnectionStringEntry> FindEntrys(params ConnStringEntryType[] types)
        {
            // Lazy: the filter runs only as the result is enumerated, over the live list. An empty
            // types array yields nothing.
            foreach (IConnectionStringEntry entry in this.entryList)
            {
                if (types.Contains(entry.Type))
                    yield return entry;
            }
        }

        /// <summary>
        /// Prüft, ob ein Eintrag vorhanden ist.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool ContainsEntry(String key)
        {
            // Case-sensitive, like FindEntry, so "Server" and "SERVER" count as different keys
            // here.
            return this.entryList.Any(e => e.Key == key);
        }

        /// <summary>
        /// Löscht einen Eintrag in der Entry List.
        /// </summary>
        /// <param name="key"></param>
        public void RemoveEntry(String key)
        {
            // Unlike FindEntry and ContainsEntry, this matches keys ignoring case, so
            // RemoveEntry("pwd") removes an entry keyed "PWD". Only the first match goes; when
            // nothing matches, no event is raised.
            IConnectionStringEntry entry = this.entryList.FirstOrDefault(e => String.Compare(e.Key, key, true) == 0);
            if (entry != null)
            {
                lock (this.lockList)
                {
                    this.entryList.Remove(entry);
                    this.OnEntryListChanged();
                }
            }
        }

        /// <summary>
        /// Fügt die Additional Einträge dieses ConnStr-Builders hinzu.
        /// </summary>
        protected void AddAdditinalEntries(DBTypeSettings settings, SettingCategory cat, SettingCategory cat_Pwd)
        {
            // Walks every setting. A setting with no entry yet becomes an Additional entry when it
            // is in cat, or an Additional_Pwd entry when it is in cat_Pwd, with the setting name
            // used as both key and parameter name. Settings in other categories are ignored. A
            // null category disables its branch.
            foreach (var sett in settings.Settings)
            {
                if (!this.ContainsEntry(sett.Setting))
                {
                    if (cat != null && sett.Category == cat.Index)
                    {
                        this.AddEntry(ConnStringEntryType.Additional, sett.Setting, sett.Setting, sett.ValueString);
                    }
                    else if (cat_Pwd != null && sett.Category == cat_Pwd.Index)
                    {
                        this.AddEntry(ConnStringEntryType.Additional_Pwd, sett.Setting, sett.Setting, sett.ValueString);
                    }
                }
                else
                {
                    if (cat != null && sett.Category == cat.Index)
                    {
                        // An existing entry only gets its value overwritten; its Type, Visible and
                        // Internal flags stay as they were.
                        this.entryList.FirstOrDefault(e => e.Key == sett.Setting).Value = sett.ValueString;
                    }
                    else if (cat_Pwd != null && sett.Category == cat_Pwd.Index)
                    {
                        this.entryList.FirstOrDefault(e => e.Key == sett.Setting).Value = sett.ValueString;
                    }
                }
            }
        }

        /// <summary>
        /// Setzt die Entrys auf die Standard Werte zurück.
        /// </summary>
        public void ResetEntries()
        {
            // Defaults only: entries take the script's default values, and no settings object is
            // consulted.
            this.ResetEntries(null);
        }

        /// <summary>
        /// Setzt die Entrys auf die Standard Werte der Settings zurück.
        /// </summary>
        public virtual void ResetEntries(DBTypeSettings settings)
        {
            // Only entries whose key appears in the script's Settings get reset. Entries from
            // TryParse or direct AddEntry calls keep their values. There is no BeginUpdate on this
            // path.
            if (settings == null)
            {
                foreach (IConnectionStringEntry entry in this.entryList.Where(e => this.settingList.ContainsKey(e.Key)))
                {
                    entry.Value = this.settingList[entry.Key].DefaultValue;
                }
            }
            else
            {
                // Either lookup may yield null; every later step that uses these categories tests
                // for null before use.
                SettingCategory standardCategory = settings.FindCategoryByName("AdditionalParameter");
                SettingCategory pwdCategory = settings.FindCategoryByName("AdditionalParameterPwd");

                // Suppresses EntryListChanged while the passes add and remove entries; the finally
                // block ensures EndUpdate raises one event even if a pass throws. Value changes
                // still raise EntryChanged and run bindings.
                this.BeginUpdate();
                try
                {
                    // List entries are handled first because their stored setting may be item text
                    // or a numeric code, which the later passes never interpret.
                    this.ProcessListEntries(settings);
                    this.ProcessStandardEntries(settings);
                    // Obsolete entries hand their values to their successors and are removed
                    // before AddAdditinalEntries walks settings.Settings. Any setting written here
                    // can therefore be picked up in that walk.
                    this.ProcessObsoleteEntries(settings, standardCategory, pwdCategory);
                    this.AddAdditinalEntries(settings, standardCategory, pwdCategory);
                    // Runs last so it also covers the Additional entries AddAdditinalEntries just
                    // created, filling in their values and making them visible.
                    this.ProcessAdditionalEntries(settings);
                }
                finally
                {
                    this.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Accepts the stored setting as item text or as a numeric code. Example: Items "A|B|C" and
        /// EnumIndex "10|20|30" with setting "20" finds position 1 and gives "B". Without
        /// EnumIndex, "2" is used directly as an index and gives "C". "5" is out of range and
        /// non-numeric text makes int.Parse throw; both leave the value unchanged.
        /// </summary>
        private void ProcessListEntries(DBTypeSettings settings)
        {
            foreach (IConnectionStringEntry entry in this.entryList.Where(e => e.Type == ConnStringEntryType.List).ToList())
            {
                String sVal = settings.GetSetting(entry.Key);
                // An exact text match wins over the numeric reading, so an item literally named
                // "1" is taken as text.
                if (entry.Items.Contains(sVal))
                {

                    entry.Value = sVal;
                }
                else if (!String.IsNullOrEmpty(sVal))
                {
                    try
                    {
                        int nVal = int.Parse(sVal);
                        int enumVal;
                        // A code listed in EnumIndex becomes its position; any other number is
                        // used directly as the Items index.
                        if ((entry.EnumIndex != null) && (entry.EnumIndex.Contains(nVal)))
                        { enumVal = entry.EnumIndex.ToList().IndexOf(nVal); }
                        else
                        { enumVal = nVal; }

                        if ((enumVal >= 0) && (enumVal < entry.Items.Length))
                        {
                            entry.Value = entry.Items[enumVal];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Groups obsolete entries by UseEntry, the ID of the entry replacing them. A successor
        /// keeps its own value when it is an Additional type whose Name is listed in an additional
        /// category and whose key has a non-empty setting. Otherwise the first obsolete entry with
        /// a non-empty stored value supplies the successor's value and visibility. Obsolete entries
        /// are removed afterward even when no successor exists; that removal raises no event of its
        /// own.
        /// </summary>
        private void ProcessObsoleteEntries(DBTypeSettings settings, SettingCategory standardCategory, SettingCategory pwdCategory)
        {
            Dictionary<int, List<IConnectionStringEntry>> oldEntryList = new Dictionary<int, List<IConnectionStringEntry>>();

            List<IConnectionStringEntry> removeEntryList = new List<IConnectionStringEntry>();

            foreach (IConnectionStringEntry oldEntry in this.entryList.Where(e => e.Obsolete))
            {
                removeEntryList.Add(oldEntry);
                if (!oldEntryList.ContainsKey(oldEntry.UseEntry))
                { oldEntryList[oldEntry.UseEntry] = new List<IConnectionStringEntry>(); }

                oldEntryList[oldEntry.UseEntry].Add(oldEntry);
            }

            foreach (int newEntryId in oldEntryList.Keys)
            {
                // IDs come from the script's Id attribute and default to 0, so entries without one
                // share ID 0 and the first of them is chosen.
                IConnectionStringEntry newEntry = this.entryList.FirstOrDefault(e => e.ID == newEntryId);

                if (newEntry != null)
                {
                    bool sameEntryFound = false;
                    if (newEntry.Type == ConnStringEntryType.Additional ||
                       newEntry.Type == ConnStringEntryType.Additional_Pwd)
                    {
                        //If current entry key is in additional params
                        if (settings.Settings.Any(s => ((s.Category == standardCategory?.Index) || (s.Category == pwdCategory?.Index)) && (s.Setting == newEntry.Name)))
                        {
                            // The category test above matches on the entry's Name, but the value
                            // is read under its Key.
                            String value = settings.GetSetting(newEntry.Key);
                            if (!String.IsNullOrEmpty(value))
                            {
                                newEntry.Value = value;
                                sameEntryFound = true;
                                newEntry.Visible = true;
                            }
                        }
                    }
                    if (!sameEntryFound)
                    {
                        // Obsolete entries are tried in entryList order, so the earliest one with
                        // a non-empty stored value wins.
                        foreach (IConnectionStringEntry oldEntry in oldEntryList[newEntryId])
                        {
                            String value = settings.GetSetting(oldEntry.Key);
                            if (!String.IsNullOrEmpty(value))
                            {
                                newEntry.Value = value;
                                newEntry.Visible = oldEntry.Visible;
                                // Runs only for an Additional successor that has no stored value
                                // of its own.
                                if ((newEntry.Type == ConnStringEntryType.Additional || newEntry.Type == ConnStringEntryType.Additional_Pwd) && String.IsNullOrEmpty(settings.GetSetting(newEntry.Key)))
                                {
                                    // The value is not copied back into the settings when a
                                    // setting with the successor's name already sits in an
                                    // additional category, or when the matching category is
                                    // missing.
                                    if (settings.Settings.Any(s => ((s.Category == standardCategory?.Index) || (s.Category == pwdCategory?.Index)) && (s.Setting == newEntry.Name)))
                                        break;

                                    SettingCategory cat = newEntry.Type == ConnStringEntryType.Additional ? standardCategory : pwdCategory;
                                    if (cat == null)
                                        break;

                                    // Copies the inherited value back into the settings under the
                                    // successor's name, so it persists as an additional parameter
                                    // once the obsolete setting is gone.
                                    settings.AddSetting(newEntry.Name, value, cat);
                                }
                                break;
                            }
                        }
                    }
                }
            }
            // Removal waits until both loops finish, because removing from entryList while
            // enumerating it would throw.
            foreach (IConnectionStringEntry deleteEntry in removeEntryList)
            {
                this.entryList.Remove(deleteEntry);
            }
        }

        private void ProcessAdditionalEntries(DBTypeSettings settings)
        {
            // Iterates a snapshot. A non-empty stored value is copied in and forces the entry
            // visible; an empty or missing one leaves value and visibility as they were.
            foreach (IConnectionStringEntry entry in this.entryList.Where(e => !e.Obsolete && (e.Type == ConnStringEntryType.Additional || e.Type == ConnStringEntryType.Additional_Pwd)).ToList())
            {
                String sVal = settings.GetSetting(entry.Key);
                if (!String.IsNullOrEmpty(sVal))
                {
                    if (entry.Value != sVal)
                        entry.Value = sVal;

                    entry.Visible = true;
                }
            }
        }

        private void ProcessStandardEntries(DBTypeSettings settings)
        {
            // Every remaining non-obsolete entry, including Password and Comment types, takes
            // whatever GetSetting returns, even an empty string.
            foreach (IConnectionStringEntry entry in this.entryList.Where(e => !e.Obsolete && e.Type != ConnStringEntryType.List && e.Type != ConnStringEntryType.Additional && e.Type != ConnStringEntryType.Additional_Pwd).ToList())
            {
                entry.Value = settings.GetSetting(entry.Key);
            }
        }

        /// <summary>
        /// Erstellt aus der Liste der Einträge einen ConnectionString.
        /// </summary>
        /// <returns></returns>
        public virtual String Build(bool passwordVisible)
        {
            // Callers of this overload get no helper separators in the output.
            return this.Build(passwordVisible, false);
        }

        /// <summary>
        /// Erstellt aus der Liste der Einträge einen ConnectionString.
        /// </summary>
        /// <returns></returns>
        public virtual String Build(bool passwordVisible, bool helperSeparator)
        {
            // '€' is the default helper separator, appended only when helperSeparator is true, to
            // mark entry boundaries in the result.
            return this.Build(passwordVisible, helperSeparator, '€');
        }

        /// <summary>
        /// Erstellt aus der Liste der Einträge einen ConnectionString.
        /// </summary>
        /// <returns></returns>
        public virtual String Build(bool passwordVisible, bool helperSeparator, char separator)
        {
            // The result is computed fresh on each call from current entry values;
            // ConnectionString and ToString both pass false, so passwords come out masked.
            StringBuilder connString = new StringBuilder(String.Empty);
            lock (this.lockList)
            {
                // Standard mode appends each visible, non-internal entry's own ToString output in
                // list order. The builder adds nothing between entries except the optional helper
                // separator.
                switch (buildInfo.Type)
                {
                    case ConnStrBuildType.Standard:
                        {
                            foreach (IConnectionStringEntry entry in this.entryList)
                            {
                                if (!entry.Internal && entry.Visible)
                                {
                                    connString.Append(entry.ToString(passwordVisible));
                                    if (helperSeparator)
                                    {
                                        connString.Append(separator);
                                    }
                                }
                            }
                            break;
                        }
                    case ConnStrBuildType.Formated:
                        {
                            // The format text comes from the script's BuildFormat element; Insert
                            // at 0 into the empty builder acts as an append.
                            connString.Insert(0, BuildFormatedConnStr(this.buildInfo.Format, passwordVisible, helperSeparator, separator));
                            break;
                        }
                    // The first top-level condition whose entry value matches, ignoring case,
                    // wins. Example: conditions on "Auth" for "SQL" and "WIN", with Auth set to
                    // "win", give the second format. When no condition matches, Build returns an
                    // empty string.
                    case ConnStrBuildType.Conditional:
                        {
                            foreach (ConditionalFormat condition in this.buildInfo.ConditionalFormats)
                            {
                                IConnectionStringEntry testEntry = this.entryList.FirstOrDefault(e => e.Key == condition.ConditionEntry);
                                if ((testEntry != null) && (testEntry.Value.ToUpper() == condition.ConditionValue.ToUpper()))
                                {
                                    String cond = String.Empty;
                                    // A condition with children defers to them; if no child
                                    // matches, the format is "" and so is the result.
                                    if (condition.ChildConditions.Count > 0)
                                    {
                                        cond = this.FindConditionFormat(condition.ChildConditions);
                                    }
                                    else
                                    {
                                        cond = condition.Format;
                                    }
                                    connString.Insert(0, BuildFormatedConnStr(cond, passwordVisible, helperSeparator, separator));
                                    break;
                                }
                            }
                            break;
                        }
                }
            }
            return connString.ToString();
        }

        /// <summary>
        /// Depth-first search: at each level the first matching condition is followed, and a leaf's
        /// Format is returned; an empty string means no branch matched.
        /// </summary>
        private String FindConditionFormat(List<ConditionalFormat> childConditions)
        {
            foreach (ConditionalFormat condition in childConditions)
            {
                IConnectionStringEntry testEntry = this.entryList.FirstOrDefault(e => e.Key == condition.ConditionEntry);
                if ((testEntry != null) && (testEntry.Value.ToUpper() == condition.ConditionValue.ToUpper()))
                {
                    if (condition.ChildConditions.Count > 0)
                    {
                        return this.FindConditionFormat(condition.ChildConditions);
                    }
                    else
                    {
                        return condition.Format;
                    }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Erzeugt aus einem Format-Pattern den Verbindungsstring.
        /// #ADDITIONAL# wird dabei durch die ConnectionStringEntries mit der Eigenschaft Type ConnStringEntryType.Additional ersetzt.
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        protected virtual String BuildFormatedConnStr(String format, bool passwordVisible, bool helperSeparator, char separator)
        {
            //Tokenize Format-String (search for entry.Key)
            StringBuilder bld = new StringBuilder(format);
            // Every entry's #Key# placeholder is replaced, visible or not, with case-sensitive
            // matching. Non-empty passwords become "***" unless passwordVisible is set.
            // Placeholders with no matching entry stay in the text. Example:
            // "Server=#Host#;#ADDITIONAL#" with Host "srv1" starts out as
            // "Server=srv1;#ADDITIONAL#".
            foreach (IConnectionStringEntry entry in this.entryList)
            {
                if (!passwordVisible && (entry.Type == ConnStringEntryType.Additional_Pwd || entry.Type == ConnStringEntryType.Password) && !String.IsNullOrEmpty(entry.Value))
                {
                    bld.Replace("#" + entry.Key + "#", "***");
                }
                else
                {
                    bld.Replace("#" + entry.Key + "#", entry.Value);
                }
            }

            // Tests the original format, not the partly replaced text in bld.
            if (format.Contains("#ADDITIONAL#"))
            {
                String addStr = "";

                if (helperSeparator)
                {
                    // With helper separators, the expansion starts with one and each additional
                    // entry is followed by one, giving "€A€B€" for two entries.
                    addStr = (addStr + separator);
                }

                foreach (IConnectionStringEntry entry in this.entryList)
                {
                    // Only Visible is checked here; Internal is ignored, unlike in Standard mode.
                    if ((entry.Type == ConnStringEntryType.Additional || entry.Type == ConnStringEntryType.Additional_Pwd) && entry.Visible)
                    {
                        if (helperSeparator)
                        {
                            // Each additional entry formats itself with the script's ParaSeparator
                            // value.
                            addStr = addStr + entry.ToString(passwordVisible, this.buildInfo.AdditionalParaSeparator) + separator;
                        }
                        else
                        {
                            addStr += entry.ToString(passwordVisible, this.buildInfo.AdditionalParaSeparator);
                        }
                    }
                }

                bld.Replace("#ADDITIONAL#", addStr);
            }
            return bld.ToString();
        }

        /// <summary>
        /// Löscht alle Einträge.
        /// </summary>
        public void Clear()
        {
            // Raises one EntryListChanged (unless updating); the removed entries are not disposed
            // here.
            lock (this.lockList)
            {
                this.entryList.Clear();
                this.OnEntryListChanged();
            }
        }

        /// <summary>
        /// Versucht den ConnectionString zu parsen.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public virtual bool TryParse(String connectionString)
        {
            // Example: "Server=s1; Pwd = a=b;" splits on ';' and then '='. Parts after the first
            // '=' are rejoined, so the value is "a=b" with the key trimmed to "Pwd" and made a
            // Password entry. Segments without '=' are skipped, including the empty one after a
            // trailing ';'. Any exception, such as a null string, yields false.
            try
            {
                // Existing entries are dropped first, so a failed parse leaves the list empty or
                // partly filled.
                this.entryList.Clear();

                //Parse connectiosn string
                String[] entries = connectionString.Split(';');
                foreach (String entry in entries)
                {
                    String[] vals = entry.Split('=');
                    if (vals.Length > 1)
                    {
                        String key = vals[0].Trim();
                        // Values are only left-trimmed, so trailing spaces before ';' stay in the
                        // value.
                        String value = vals[1].TrimStart();
                        for (int valIndex = 2; valIndex < vals.Length; valIndex++)
                        {
                            value = value + "=" + vals[valIndex];
                        }

                        lock (this.lockList)
                        {
                            // PASSWORD and PWD are recognised in any letter case; all other keys
                            // become Standard entries.
                            if (key.ToUpper() == "PASSWORD" || key.ToUpper() == "PWD")
                            {
                                this.AddEntry(ConnStringEntryType.Password, key, key, value);
                            }
                            else
                            {
                                this.AddEntry(ConnStringEntryType.Standard, key, key, value);
                            }
                        }
                    }
                }
                // True only if at least one key=value pair was found.
                return this.entryList.Count > 0;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Gibt die Connection String Builder Konfiguration bzw. ConnectionString zurück.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Uses Build(false), so passwords are masked in any logged or displayed output.
            return this.Build(false);
        }

        /// <summary>
        /// Startet die Updatemode - Events sind temporär unterdrückt.
        /// </summary>
        protected void BeginUpdate()
        {
            // Not nested: any EndUpdate, including one inside Entry_EntryChanged, turns event
            // delivery back on even while an outer update is running.
            this.updateActive = true;
        }
        /// <summary>
        /// Beendet den Updatemode - Events sind wieder freigeschaltet. Ein Changed Event wird ausgelöst.
        /// </summary>
        protected void EndUpdate()
        {
            this.updateActive = false;
            // Always raises EntryListChanged, even when nothing changed during the update.
            this.OnEntryListChanged();
        }

        /// <summary>
        /// Reads the root's DBTypeID attribute and then its BuildFormat, Settings, Entries and
        /// Bindings children in that fixed code order, wherever they sit in the XML. Entries looks
        /// up settingList, so the Settings pass must run before it. Any exception stops parsing
        /// where it occurs and is swallowed, keeping what was already read.
        /// </summary>
        private void ParseScript(String script)
        {
            try
            {
                XElement xML = XElement.Parse(script);
                // A missing or non-numeric DBTypeID attribute throws here, so nothing else in the
                // script is read.
                this.DBTypeID = int.Parse(xML.Attribute("DBTypeID").Value);

                XElement eBuildFormat = xML.Element("BuildFormat");
                if (eBuildFormat != null)
                {
                    XAttribute aType = eBuildFormat.Attribute("Type");
                    // The Type attribute is required and matched case-insensitively against
                    // ConnStrBuildType.
                    ConnStrBuildType bldType = (ConnStrBuildType)Enum.Parse(typeof(ConnStrBuildType), aType.Value, true);

                    this.buildInfo.Dispose();
                    this.buildInfo = new ConnStrBuildInfo(bldType);

                    //Falls extra Separator fpr AdditionalParameter notwendig
                    if (eBuildFormat.Attribute("ParaSeparator") != null)
                    {
                        this.buildInfo.AdditionalParaSeparator = eBuildFormat.Attribute("ParaSeparator").Value;
                    }

                    switch (bldType)
                    {
                        case ConnStrBuildType.Standard:
                            break;
                        case ConnStrBuildType.Formated:
                            // XElement.Value gives the concatenated text of the element, used as
                            // the #Key# pattern.
                            this.buildInfo.Format = eBuildFormat.Value;
                            break;
                        case ConnStrBuildType.Conditional:
                            // Each Condition needs Entry and Value attributes. An element with
                            // child elements holds nested conditions and gets no Format; otherwise
                            // its text is the format.
                            foreach (XElement eCond in eBuildFormat.Elements("Condition"))
                            {
                                ConditionalFormat cond = new ConditionalFormat(eCond.Attribute("Entry").Value,
                                        eCond.Attribute("Value").Value);
                                if (eCond.HasElements)
                                {
                                    cond.ChildConditions.AddRange(ParseChildConditions(eCond));
                                }
                                else
                                {
                                    cond.Format = eCond.Value;
                                }

                                this.buildInfo.ConditionalFormats.Add(cond);
                            }
                            break;
                    }
                }

                eBuildFormat = xML.Element("Settings");
                if (eBuildFormat != null)
                {
                    // Each child's text is passed to ConnStrEntrySetting, whose Key becomes the
                    // dictionary key. The optional Default attribute falls back to an empty
                    // string.
                    foreach (XElement eSet in eBuildFormat.Elements())
                    {
                        String defaultValue = String.Empty;
                        XAttribute attr = eSet.Attribute("Default");
                        if (attr != null)
                        {
                            defaultValue = attr.Value;
                        }

                        ConnStrEntrySetting set = new ConnStrEntrySetting(eSet.Value);
                        set.DefaultValue = defaultValue;
                        this.settingList.Add(set.Key, set);
                    }
                }

                eBuildFormat = xML.Element("Entries");
                if (eBuildFormat != null)
                {
                    // Every entry needs a Type attribute. Comment entries get a generated key
                    // "cmd_" plus the current list count, so a comment in third place is "cmd_2".
                    // Other entries need a Setting attribute naming an existing settings key, or a
                    // KeyNotFoundException ends parsing.
                    foreach (XElement eEnt in eBuildFormat.Elements())
                    {
                        XAttribute attr = eEnt.Attribute("Setting");
                        XAttribute attrType = eEnt.Attribute("Type");
                        ConnStringEntryType type = (ConnStringEntryType)Enum.Parse(typeof(ConnStringEntryType), attrType.Value, true);

                        IConnectionStringEntry entry = null;
                        if (type == ConnStringEntryType.Comment)
                        {
                            entry = new ConnectionStringEntryComment("cmd_" + this.entryList.Count.ToString(),
                                eEnt.Value);
                        }
                        else
                        {
                            // The entry text and type are copied into the setting so that bindings
                            // can later match by Name and create missing entries with the right
                            // type.
                            this.settingList[attr.Value].Name = eEnt.Value;
                            this.settingList[attr.Value].Type = type;

                            // Without an Id attribute the entry gets ID 0.
                            int EntryId = 0;
                            XAttribute attrId = eEnt.Attribute("Id");
                            if (attrId != null)
                            {
                                EntryId = int.Parse(attrId.Value);
                            }

                            // The Setting attribute becomes the key, the element text the
                            // parameter name, and the setting's default the initial value.
                            entry = new ConnectionStringEntry(type, EntryId, attr.Value,
                                eEnt.Value, this.settingList[attr.Value].DefaultValue);

                            // Use is read only when Obsolete is present; it names the ID of the
                            // entry that takes over this one's value.
                            attr = eEnt.Attribute("Obsolete");
                            if (attr != null)
                            {
                                entry.Obsolete = bool.Parse(attr.Value);
                                attr = eEnt.Attribute("Use");
                                if (attr != null)
                                {
                                    entry.UseEntry = int.Parse(attr.Value);
                                }
                            }

                            attr = eEnt.Attribute("DisplayName");
                            if (attr != null)
                            {
                                entry.DisplayName = attr.Value;
                            }

                            attr = eEnt.Attribute("Internal");
                            if (attr != null)
                            {
                                entry.Internal = bool.Parse(attr.Value);
                            }

                            attr = eEnt.Attribute("Visible");
                            if (attr != null)
                            {
                                entry.Visible = bool.Parse(attr.Value);
                            }

                            attr = eEnt.Attribute("BrowserFilter");
                            if (attr != null)
                            {
                                entry.BrowserFilter = attr.Value;
                            }

                            attr = eEnt.Attribute("Optional");
                            if (attr != null)
                            {
                                entry.Optional = bool.Parse(attr.Value);
                            }

                            attr = eEnt.Attribute("Items");
                            if (attr != null)
                            {
                                // '|' separates items; ProcessListEntries indexes into this array.
                                entry.Items = attr.Value.Split('|');
                            }

                            attr = eEnt.Attribute("Items");
                            if (attr != null)
                            {
                                entry.ItemList = new ObservableCollection<object>(attr.Value.Split('|'));
                            }

                            attr = eEnt.Attribute("EnumIndex");
                            if (attr != null)
                            {
                                // EnumIndex lists one numeric code per item position, so code
                                // EnumIndex[i] stands for Items[i].
                                String[] enIndex = attr.Value.Split('|');
                                entry.EnumIndex = new int[enIndex.GetLength(0)];
                                for (int index = 0; index < enIndex.GetLength(0); index++)
                                {
                                    entry.EnumIndex[index] = int.Parse(enIndex[index]);
                                }
                            }
                        }


                        // Goes through AddEntry so the entry is subscribed and can trigger
                        // bindings.
                        this.AddEntry(entry);
                    }
                }

                eBuildFormat = xML.Element("Bindings");
                if (eBuildFormat != null)
                {
                    // Only EntryChange bindings are built. An Entry child sets the watched key; a
                    // later Entry child starts a new binding and drops the earlier one. Condition
                    // children are ignored before any Entry child. A Condition defaults to Equals
                    // and holds actions with an Action attribute, element text and an optional
                    // Value attribute.
                    foreach (XElement eBind in eBuildFormat.Elements())
                    {
                        XAttribute attrType = eBind.Attribute("Type");
                        ConnStringScriptBindingType type = (ConnStringScriptBindingType)Enum.Parse(typeof(ConnStringScriptBindingType), attrType.Value, true);

                        ConnStrEntryBinding binding = null;
                        if (type == ConnStringScriptBindingType.EntryChange)
                        {
                            foreach (XElement eEnt in eBind.Elements())
                            {
                                switch (eEnt.Name.ToString())
                                {
                                    case "Entry":
                                        binding = new ConnStrEntryBinding(type, eEnt.Value);
                                        break;
                                    case "Condition":
                                        if (binding != null)
                                        {
                                            XAttribute attr = eEnt.Attribute("Value");
                                            ConnStringScriptConditionType cond = ConnStringScriptConditionType.Equals;
                                            if (eEnt.Attribute("Type") != null)
                                            {
                                                cond = (ConnStringScriptConditionType)Enum.Parse(typeof(ConnStringScriptConditionType), eEnt.Attribute("Type").Value, true);
                                            }

                                            BindingCondition condition = new BindingCondition(cond, attr.Value);

                                            foreach (XElement eChild in eEnt.Elements())
                                            {
                                                BindingAction.ActionType actionType = (BindingAction.ActionType)Enum.Parse(
                                                    typeof(BindingAction.ActionType), eChild.Attribute("Action").Value, true);
                                                if (eChild.Attribute("Value") == null)
                                                {
                                                    condition.Add(new BindingAction(actionType, eChild.Value));
                                                }
                                                else
                                                {
                                                    condition.Add(new BindingAction(actionType, eChild.Value, eChild.Attribute("Value").Value));
                                                }
                                            }

                                            binding.Conditions.Add(condition);
                                        }
                                        break;
                                }
                            }
                        }

                        if (binding != null)
                        {
                            this.bindings.Add(binding);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the same Condition rules as the top level, recursively to any depth.
        /// </summary>
        private List<ConditionalFormat> ParseChildConditions(XElement xElement)
        {
            List<ConditionalFormat> children = new List<ConditionalFormat>();
            foreach (XElement eCond in xElement.Elements("Condition"))
            {
                ConditionalFormat cond = new ConditionalFormat(eCond.Attribute("Entry").Value,
                        eCond.Attribute("Value").Value);
                if (eCond.HasElements)
                {
                    cond.ChildConditions.AddRange(ParseChildConditions(eCond));
                }
                else
                {
                    cond.Format = eCond.Value;
                }
                children.Add(cond);
            }

            return children;
        }

        /// <summary>
        /// Verwaltet Entry relevante Bindings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Entry_EntryChanged(object sender, EventArgs e)
        {
            // Uses the first EntryChange binding watching this entry's key. Its conditions are
            // tested in order, ignoring case, and only the first satisfied one runs. Example:
            // Equals "SQL" adds "User", NotEquals "SQL" removes it; setting the value to "windows"
            // matches the second and hides "User".
            IConnectionStringEntry entry = (IConnectionStringEntry)sender;

            ConnStrEntryBinding bind = this.bindings.FirstOrDefault(b => b.Type == ConnStringScriptBindingType.EntryChange &&
                                       b.BindingEntry == entry.Key);
            if (bind != null)
            {
                // Holds back EntryListChanged while actions add entries or change visibility.
                this.BeginUpdate();
                BindingCondition condition = null;
                foreach (BindingCondition bCond in bind.Conditions)
                {
                    switch (bCond.ConditionType)
                    {
                        case ConnStringScriptConditionType.Equals:
                            if (bCond.ConditionValue.ToUpper() == entry.Value.ToUpper())
                            {
                                condition = bCond;
                            }
                            break;
                        case ConnStringScriptConditionType.NotEquals:
                            if (bCond.ConditionValue.ToUpper() != entry.Value.ToUpper())
                            {
                                condition = bCond;
                            }
                            break;
                        case ConnStringScriptConditionType.StartsWith:
                            if (entry.Value.ToUpper().StartsWith(bCond.ConditionValue.ToUpper()))
                            {
                                condition = bCond;
                            }
                            break;
                        case ConnStringScriptConditionType.EndsWith:
                            if (entry.Value.ToUpper().EndsWith(bCond.ConditionValue.ToUpper()))
                            {
                                condition = bCond;
                            }
                            break;
                        case ConnStringScriptConditionType.Contains:
                            if (entry.Value.ToUpper().Contains(bCond.ConditionValue.ToUpper()))
                            {
                                condition = bCond;
                            }
                            break;
                        case ConnStringScriptConditionType.NotContains:
                            if (!entry.Value.ToUpper().Contains(bCond.ConditionValue.ToUpper()))
                            {
                                condition = bCond;
                            }
                            break;
                    }

                    if (condition != null)
                        break;
                }

                if (condition != null)
                {
                    foreach (BindingAction act in condition)
                    {
                        // Resolves the target by key, then by an entry sharing the setting's Name,
                        // and finally by creating an entry from the setting's type, name and
                        // default. A target key missing from both the entries and settingList
                        // throws KeyNotFoundException.
                        IConnectionStringEntry bindEntry = this.entryList.Find(en => en.Key == act.Entry);
                        if (bindEntry == null)
                        {
                            //search entry with the same Name
                            bindEntry = this.entryList.Find(en => en.Name == this.settingList[act.Entry].Name);
                            if (bindEntry == null)
                            {
                                bindEntry = this.AddEntry(this.settingList[act.Entry].Type, act.Entry,
                                    this.settingList[act.Entry].Name, this.settingList[act.Entry].DefaultValue);
                            }
                        }

                        if (bindEntry != null)
                        {
                            switch (act.Type)
                            {
                                case BindingAction.ActionType.Add:
                                    bindEntry.Visible = true;
                                    break;
                                case BindingAction.ActionType.Remove:
                                    bindEntry.Visible = false;
                                    break;
                                case BindingAction.ActionType.ResetValue:
                                    // ResetValue writes the action's Value attribute into the
                                    // target entry.
                                    bindEntry.Value = act.Value;
                                    break;
                            }
                        }
                    }
                }
                // Raises EntryListChanged whenever a binding exists for the key, even when no
                // condition matched.
                this.EndUpdate();
            }

            // Listeners are told about the change only after the bindings ran, so dependent
            // entries are already updated when they react.
            this.OnEntryChanged(entry);
        }

        protected void OnEntryChanged(IConnectionStringEntry entry)
        {
            // Not held back by BeginUpdate; fires for every entry change this builder is
            // subscribed to.
            if (this.EntryChanged != null)
                this.EntryChanged(this, new ConnStringEntryEventArgs(entry));
        }

        protected void OnEntryListChanged()
        {
            if (!this.updateActive)
            {
                if (this.EntryListChanged != null)
                    this.EntryListChanged(this, EventArgs.Empty);
            }
        }


        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls do nothing.
        /// </summary>
        private bool disposedValue = false; // So ermitteln Sie überflüssige Aufrufe

        /// <summary>
        /// Ermöglicht dass Objekt Resourcen freigeben kann
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The try surrounds the whole loop, so an exception from one entry's Dispose
                    // ends the loop and is swallowed before buildInfo is disposed.
                    try
                    {
                        foreach (IConnectionStringEntry entry in this.entryList)
                        {
                            entry.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    this.buildInfo.Dispose();
                }

                this.entryList.Clear();
                // The collections and lock object are set to null, so members that touch them
                // throw after disposal.
                this.entryList = null;

                this.bindings.Clear();
                this.bindings = null;

                this.settingList.Clear();
                this.settingList = null;

                this.lockList = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Disposes the entries and build info and clears all state; later calls return at
            // once.
            Dispose(true);
        }
        #endregion
    }
}
