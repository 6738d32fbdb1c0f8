/*
 * Runs project-wide find and replace over objects that expose searchable text. A singleton
 * FindReplace keeps the search options, a lazily built matcher and a SearchSet that its filter
 * fills; changing an option drops the cached piece it affects. Replacing walks a cursor of object,
 * block and offset through the set, asks the matcher for each hit, and applies it through an open
 * editor's undoable replace or else on a writable copy of the object. Copies are stored together
 * at the end inside one compound undo action. SearchSet caches one object's text blocks, and
 * filters decide which objects enter it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.OnlineUI;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.Utilities;

namespace Renvenia.IntegrationPlugIn
{
    /// <summary>
    /// Global find / replace implementation.
    /// </summary>
    internal class FindReplace
    {
        /// <summary>
        /// Returns the singleton instance.
        /// </summary>
        public  static FindReplace Singleton
        {
            // Built on first access and shared afterwards, so the options and the search cursor
            // persist between uses.
            get
            {
                if (s_singleton == null)
                {
                    s_singleton = new FindReplace();
                }
                return s_singleton;
            }
        }

        /// <summary>
        /// What to find.
        /// </summary>
        public string FindWhat
        {
            get { return _stFindWhat; }
            // Null is rejected; a different value discards the cached matcher so the next Matcher
            // access rebuilds it with the new text. The option setters below follow the same
            // pattern, except KeepModifiedObjectsOpen, which touches no cached state.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                if (value != _stFindWhat)
                {
                    _stFindWhat = value;
                    _matcher = null;
                }
            }
        }

        /// <summary>
        /// With which string to replace.
        /// </summary>
        public string ReplaceWith
        {
            get { return _stReplaceWith; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                if (value != _stReplaceWith)
                {
                    _stReplaceWith = value;
                    _matcher = null;
                }
            }
        }

        /// <summary>
        /// Case-sensitive search?
        /// </summary>
        public bool MatchCase
        {
            get { return _bMatchCase; }
            set
            {
                if (value != _bMatchCase)
                {
                    _bMatchCase = value;
                    _matcher = null;
                }
            }
        }

        /// <summary>
        /// Search only for the complete word?
        /// </summary>
        public bool MatchWholeWord
        {
            get { return _bMatchWholeWord; }
            set
            {
                if (value != _bMatchWholeWord)
                {
                    _bMatchWholeWord = value;
                    _matcher = null;
                }
            }
        }

        /// <summary>
        /// Search backwards?
        /// </summary>
        public bool SearchUp
        {
            get { return _bSearchUp; }
            set
            {
                if (value != _bSearchUp)
                {
                    _bSearchUp = value;
                    _matcher = null;
                }
            }
        }

        /// <summary>
        /// Search with regular expressions?
        /// </summary>
        public bool UseRegularExpressions
        {
            get { return _bUseRegularExpressions; }
            set
            {
                if (value != _bUseRegularExpressions)
                {
                    _bUseRegularExpressions = value;
                    _matcher = null;
                }
            }
        }

        /// <summary>
        /// Keep modified objects open?
        /// </summary>
        public bool KeepModifiedObjectsOpen
        {
            get { return _bKeepModifiedObjectsOpen; }
            set { if (value != _bKeepModifiedObjectsOpen) { _bKeepModifiedObjectsOpen = value; } }
        }

        /// <summary>
        /// The search filter.
        /// </summary>
        public ISearchFilter Filter
        {
            get { return _filter; }
            // A new filter discards the cached SearchSet, which the SearchSet property then
            // rebuilds from this filter; null is rejected.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                if (value != _filter)
                {
                    _filter = value;
                    _searchSet = null;
                }
            }
        }

        /// <summary>
        /// Search matcher depending on the search parameters.
        /// </summary>
        public ISearchMatcher Matcher
        {
            // Built from the current find text, replacement, case, whole-word and direction
            // settings the first time it is needed after any of them changed.
            get
            {
                if (_matcher == null)
                {
                    _matcher = new SimpleSearchMatcher(_stFindWhat, _stReplaceWith, _bMatchCase, _bMatchWholeWord, _bSearchUp);
                }
                return _matcher;
            }
        }

        /// <summary>
        /// The searched projects and objects.
        /// </summary>
        public SearchSet SearchSet
        {
            // Filled by the current Filter on first access after being cleared, so Filter must
            // already be set before this is read.
            get
            {
                if (_searchSet == null)
                {
                    _searchSet = new SearchSet();
                    Filter.Fill(_searchSet);
                }
                return _searchSet;
            }
        }

      

        /// <summary>
        /// Replaces all occurences of the search string.
        /// </summary>
        public void ReplaceAll()
        {
            // make sure that all objects have been written back to the database
            SystemInstances.Engine.EditorManager.SaveAllEditors(true);
            // replace
            FindReplaceAll(true);
        }

        /// <summary>
        /// Does the whole pass: it resets the cursor and the search set, visits every match from
        /// the start, and when bReplace is true rewrites each match found in the primary project.
        /// ReplaceAll is its caller, with bReplace true.
        /// </summary>
        private void FindReplaceAll(bool bReplace)
        {
            _nCurrentObject = -1;
            _nCurrentBlock = -1;
            _nCurrentOffset = -1;
            // Clearing the set makes the SearchSet property refill it from the filter, so objects
            // added or changed since the last pass are included.
            _searchSet = null;

            int nOccurencesFound = 0;
            int nObjectsFound = 0;
            int nCurrentObject = -1;
            // Writable copies keyed by stub, so several matches in one object are applied to the
            // same copy and that copy is stored once at the end.
            Dictionary<IMetaObjectStub, IMetaObject> modifiedObjects = new Dictionary<IMetaObjectStub, IMetaObject>();
            bool bStore = true;

            IProgressCallback2 progress = null;
            IUndoManager undoManager;

            try
            {
                // progress is null when the returned object is not an IProgressCallback2, so each
                // use of it checks for null.
                progress = SystemInstances.Engine.StartLengthyOperation() as IProgressCallback2;
                if (progress != null)
                {
                    progress.Abortable = true;
                    progress.NextTask(Properties.Resources.Searching, SearchSet.ObjectCount, String.Empty);
                }

                // Positions the cursor on the first block; if the set has no block at all, nothing
                // is searched but the finally block still runs.
                if (AdvanceToNextBlock(progress))
                {
                    int nObject;
                    int nBlock;
                    int nOffset;
                    int nLength;
                    string stReplacement;
                    while (DoFindNext(progress, out nObject, out nBlock, out nOffset, out nLength, out stReplacement))
                    {
                        IMetaObjectStub mos = SearchSet.GetObject(nObject);
                        // Replacing is limited to objects of the primary project; when only
                        // finding, every match counts.
                        if (!bReplace || mos.ProjectHandle == SystemInstances.Engine.Projects.PrimaryProject.Handle)
                        {
                            IMetaObject mo = null;
                            // Converted before the replacement, while the block's offset table
                            // still describes the text that was matched.
                            long position = ConvertToPosition(nObject, nBlock, nOffset);
                            // Matches arrive grouped by object, so counting changes of nObject
                            // gives the number of distinct objects with matches.
                            nOccurencesFound++;
                            if (nObject != nCurrentObject)
                            {
                                nObjectsFound++;
                                nCurrentObject = nObject;
                            }
                            if (bReplace)
                            {
                                try
                                {
                                    IEditorView ev = null;
                                    // An already open editor is preferred; a new one is opened
                                    // only when KeepModifiedObjectsOpen is set, otherwise the
                                    // object is changed without an editor.
                                    IEditorView[] evs = SystemInstances.Engine.Frame.GetEditorViews(mos);
                                    if (evs != null && evs.Length > 0)
                                    {
                                        ev = evs[0];
                                    }
                                    else if (KeepModifiedObjectsOpen)
                                    {
                                        ev = OpenBestEditorView(mos);
                                    }
                                    bool bSucceeded = false;
                                    // Editors implementing the editor find/replace interface apply
                                    // the change through their undoable replace; mo then holds the
                                    // editor's current object for refilling the search set.
                                    if (ev != null && ev.Editor is IEditorBasedFindReplace)
                                    {
                                        bSucceeded = ((IEditorBasedFindReplace)ev.Editor).UndoableReplace(position, nLength, stReplacement);
                                        mo = ev.Editor.GetObjectToRead();
                                    }
                                    else if (ev != null && ev.Editor is IGenericInterfaceExtensionProvider && ((IGenericInterfaceExtensionProvider)ev.Editor).IsFunctionAvailable("UndoableReplace"))
                                    {
                                        // Editors reachable only through the generic extension
                                        // call get the same three arguments as XML: an Input root
                                        // with nPosition, nLength and stReplacement children
                                        // holding their text forms.
                                        XmlDocument xmlInput = new XmlDocument();
                                        xmlInput.AppendChild(xmlInput.CreateElement("Input"));
                                        xmlInput.DocumentElement.AppendChild(xmlInput.CreateElement("nPosition"));
                                        xmlInput.DocumentElement["nPosition"].InnerText = position.ToString();
                                        xmlInput.DocumentElement.AppendChild(xmlInput.CreateElement("nLength"));
                                        xmlInput.DocumentElement["nLength"].InnerText = nLength.ToString();
                                        xmlInput.DocumentElement.AppendChild(xmlInput.CreateElement("stReplacement"));
                                        xmlInput.DocumentElement["stReplacement"].InnerText = stReplacement;
                                        XmlDocument xmlOutput = ((IGenericInterfaceExtensionProvider)ev.Editor).CallFunction("UndoableReplace", xmlInput);
                                        // Success needs a returned document whose root text parses
                                        // as a boolean; other text makes bool.Parse throw.
                                        bSucceeded = xmlOutput != null && bool.Parse(xmlOutput.DocumentElement.InnerText);
                                        mo = ev.Editor.GetObjectToRead();
                                    }
                                    // Fallback when no editor handled the match: the object is
                                    // fetched for modification once and reused from
                                    // modifiedObjects for later matches in it.
                                    if (!bSucceeded)
                                    {
                                        if (modifiedObjects.ContainsKey(mos))
                                        {
                                            mo = modifiedObjects[mos];
                                        }
                                        else
                                        {
                                            mo = SystemInstances.ObjectMgr.GetObjectToModify(mos.ProjectHandle, mos.ObjectGuid);
                                            modifiedObjects[mos] = mo;
                                        }
                                        IFindReplace findReplace = mo.Object as IFindReplace;
                                        // Replace2 is used when the object offers the extended
                                        // interface; otherwise the base Replace gets the same
                                        // position, length and text.
                                        if (findReplace is IFindReplace3)
                                        {
                                            ((IFindReplace3)findReplace).Replace2(position, nLength, stReplacement);
                                        }
                                        else
                                        {
                                            findReplace.Replace(position, nLength, stReplacement);
                                        }
                                    }
                                    // correction of nCurrentOffset
                                    if (!SearchUp && nBlock == _nCurrentBlock)
                                    {
                                        // The cursor already points past the old match in the old
                                        // text; shifting it by the length change keeps it aligned
                                        // with the new text, e.g. replacing "ab" with "xyz" moves
                                        // it one further. Searching up needs no shift because the
                                        // cursor lies before the changed text.
                                        _nCurrentOffset += stReplacement.Length - FindWhat.Length;
                                    }
                                }
                                finally
                                {
                                    if (mo != null)
                                    {
                                        // The changed object goes back into the search set through
                                        // the filter as a loaded object, which also clears the
                                        // block cache, so the next block lookup reads the text
                                        // after this replacement.
                                        Filter.Fill(mo, SearchSet);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the search throws, e.g. the OperationCanceledException raised on
                // abort, so copies changed before that point are still stored.
                if (progress != null)
                {
                    progress.Finish();
                }

                // store the modified objects as one undoable action
                undoManager = SystemInstances.ObjectMgr.GetUndoManager(SystemInstances.Engine.Projects.PrimaryProject.Handle);
                // All SetObject calls sit between BeginCompoundAction and EndCompoundAction, the
                // latter in a finally, so the stored objects form a single undo step for the
                // primary project.
                undoManager.BeginCompoundAction(String.Empty);
                try
                {
                    if (bStore)
                    {
                        // A second, non-abortable progress task reports one step per stored
                        // object.
                        progress = SystemInstances.Engine.StartLengthyOperation() as IProgressCallback2;
                        if (progress != null)
                        {
                            progress.Abortable = false;
                            progress.NextTask(Properties.Resources.StoringReplacements, modifiedObjects.Count, String.Empty);
                        }
                    }
                    foreach (KeyValuePair<IMetaObjectStub, IMetaObject> pair in modifiedObjects)
                    {
                        IMetaObject mo = pair.Value;
                        if (progress != null)
                        {
                            progress.TaskProgress(mo.Name);
                        }
                        // Writes each copy back; bStore is passed as the store flag and is true
                        // here.
                        SystemInstances.ObjectMgr.SetObject(mo, bStore, null);
                    }
                }
                finally
                {
                    if (progress != null)
                    {
                        progress.Finish();
                    }
                    undoManager.EndCompoundAction();
                }
            }
        }

        /// <summary>
        /// Moves the cursor one block in the search direction, crossing into the next object and
        /// its first block (last when searching up) once the current object has no more. On success
        /// it commits object and block and sets the offset to the block start, or its last
        /// character when searching up; when objects run out it returns false and leaves the cursor
        /// fields unchanged.
        /// </summary>
        private bool AdvanceToNextBlock(IProgressCallback2 callback)
        {
            int nCurrentObject = _nCurrentObject;
            int nCurrentBlock = _nCurrentBlock;

            // A cursor with no object starts at the first object, or the last one when searching
            // up.
            if (nCurrentObject < 0)
            {
                nCurrentObject = _bSearchUp ? SearchSet.ObjectCount - 1 : 0;
            }

            while (nCurrentObject >= 0 && nCurrentObject < SearchSet.ObjectCount)
            {
                IMetaObjectStub mos = SearchSet.GetObject(nCurrentObject);

                SearchableTextBlock[] blocks = SearchSet.GetBlocks(mos);

                if (callback != null)
                {
                    // Abort is checked once per object visited; the exception unwinds
                    // FindReplaceAll through its finally blocks.
                    if (callback.Aborting)
                    {
                        throw new OperationCanceledException();
                    }
                    // Progress counts objects visited: forward it is the index, upward ObjectCount
                    // minus the index, e.g. 5 objects at index 3 gives 2.
                    callback.TaskProgressAbsolute(mos.Name, _bSearchUp ? SearchSet.ObjectCount - nCurrentObject : nCurrentObject);
                }

                // Block -1 marks a freshly entered object; an object without blocks gives -1 (up)
                // or 0 against a length of 0 (forward), both out of range, so it is skipped.
                if (nCurrentBlock < 0)
                {
                    nCurrentBlock = _bSearchUp ? blocks.Length - 1 : 0;
                }
                else if (_bSearchUp)
                {
                    nCurrentBlock--;
                }
                else
                {
                    nCurrentBlock++;
                }

                // E.g. forward with object 0 having 2 blocks and the cursor at block 1: block 2 is
                // out of range, so object 1 block 0 is tried next.
                if (nCurrentBlock >= 0 && nCurrentBlock < blocks.Length)
                {
                    _nCurrentObject = nCurrentObject;
                    _nCurrentBlock = nCurrentBlock;
                    if (_bSearchUp && !String.IsNullOrEmpty(blocks[nCurrentBlock].Text))
                    {
                        _nCurrentOffset = blocks[nCurrentBlock].Text.Length - 1;
                    }
                    else
                    {
                        _nCurrentOffset = 0;
                    }
                    return true;
                }

                if (_bSearchUp)
                {
                    nCurrentObject--;
                }
                else
                {
                    nCurrentObject++;
                }
                // Reset so the next object starts at its own first or last block.
                nCurrentBlock = -1;
            }

            return false;
        }

        /// <summary>
        /// Finds the next match from the cursor: first in the current block, then block by block
        /// through AdvanceToNextBlock until one matches. When nothing is left, nObject, nBlock,
        /// nOffset and nLength are -1.
        /// </summary>
        private bool DoFindNext(IProgressCallback2 callback, out int nObject, out int nBlock, out int nOffset, out int nLength, out string stReplacement)
        {
            stReplacement = String.Empty;

            // initial offset of <= 0 needs special treatment
            if (_nCurrentOffset == 0 && _bSearchUp || !_DoFindNext(callback, out nObject, out nBlock, out nOffset, out nLength, out stReplacement))
            {
                while (AdvanceToNextBlock(callback))
                {
                    if (_DoFindNext(callback, out nObject, out nBlock, out nOffset, out nLength, out stReplacement))
                    {
                        return true;
                    }
                }

                nObject = -1;
                nBlock = -1;
                nOffset = -1;
                nLength = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches only the current block from the current offset; an out-of-range block index or
        /// null text counts as an empty block, which never matches. After a hit the cursor moves
        /// past the match going forward, so matches never overlap, or one character back going up;
        /// leaving the block calls AdvanceToNextBlock at once. E.g. forward in "abab" for "ab":
        /// hits at 0 and 2, the cursor ends at 4, and the next call finds nothing because 4 equals
        /// the length.
        /// </summary>
        private bool _DoFindNext(IProgressCallback2 callback, out int nObject, out int nBlock, out int nOffset, out int nLength, out string stReplacement)
        {
            IMetaObjectStub mos = SearchSet.GetObject(_nCurrentObject);

            SearchableTextBlock[] blocks = SearchSet.GetBlocks(mos);

            string stBlock = String.Empty;
            if (blocks != null && _nCurrentBlock >= 0 && _nCurrentBlock < blocks.Length)
            {
                stBlock = blocks[_nCurrentBlock].Text;
            }
            if (stBlock == null)
            {
                stBlock = String.Empty;
            }

            // NextMatch moves _nCurrentOffset to the match start, or to -1 when there is none.
            if (Matcher.NextMatch(stBlock, ref _nCurrentOffset, out nLength, out stReplacement))
            {
                nObject = _nCurrentObject;
                nBlock = _nCurrentBlock;
                nOffset = _nCurrentOffset;

                if (_bSearchUp)
                {
                    _nCurrentOffset--;
                }
                else
                {
                    _nCurrentOffset += nLength;
                }
                if (_nCurrentOffset < 0 || _nCurrentOffset > stBlock.Length)
                {
                    AdvanceToNextBlock(callback);
                }

                return true;
            }

            nObject = -1;
            nBlock = -1;
            nOffset = -1;
            nLength = -1;

            return false;
        }

        /// <summary>
        /// Turns a block-relative offset into a host position: PositionOffsets holds where each
        /// position id starts within the block, and the last start not above the offset is chosen.
        /// E.g. starts [0, 10, 25] and offset 12 pick index 1, giving PositionIds[1] with local
        /// offset 2, narrowed to short and merged by PositionHelper.CombinePosition. A block
        /// without offsets yields 0.
        /// </summary>
        private long ConvertToPosition(int nObject, int nBlock, int nOffset)
        {
            IMetaObjectStub mos = SearchSet.GetObject(nObject);

            SearchableTextBlock[] blocks = SearchSet.GetBlocks(mos);
            SearchableTextBlock block = blocks[nBlock];

            for (int i = 1; i <= block.PositionOffsets.Length; i++)
            {
                if (i == block.PositionOffsets.Length || block.PositionOffsets[i] > nOffset)
                {
                    long nPosition = block.PositionIds[i - 1];
                    short nPositionOffset = (short)(nOffset - block.PositionOffsets[i - 1]);
                    return PositionHelper.CombinePosition(nPosition, nPositionOffset);
                }
            }
            return 0L;
        }

        /// <summary>
        /// Returns the front editor when it already shows this object, else the first open view of
        /// it, else opens a new view with the default factory. Opening is wrapped in
        /// BeginPreselectOnlineState with an empty application and no instance path, and the
        /// matching End call is in a finally so it runs even when opening throws.
        /// </summary>
        private static IEditorView OpenBestEditorView(IMetaObjectStub mos)
        {
            if (SystemInstances.Engine.Frame.EditorViewInFront != null && SystemInstances.Engine.Frame.EditorViewInFront.Editor.ProjectHandle == mos.ProjectHandle && SystemInstances.Engine.Frame.EditorViewInFront.Editor.ObjectGuid == mos.ObjectGuid)
            {
                // the right editor is active
                return SystemInstances.Engine.Frame.EditorViewInFront;
            }
            IEditorView[] evs = SystemInstances.Engine.Frame.GetEditorViews(mos);
            if (evs != null && evs.Length > 0)
            {
                // there is already an editor open
                return evs[0];
            }

            // prepare opening an editor for a device
            IOnlineUIServices onlineUIServices = (IOnlineUIServices)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(IOnlineUIServices).FullName);
            try
            {
                OnlineState onlineState;
                onlineState = new OnlineState();
                onlineState.OnlineApplication = Guid.Empty;
                onlineState.InstancePath = null;
                onlineUIServices.BeginPreselectOnlineState(onlineState);
                Guid factoryGuid = FindEditorViewFactory(mos);
                return SystemInstances.Engine.Frame.OpenEditorView(mos, factoryGuid, null);
            }
            finally
            {
                onlineUIServices.EndPreselectOnlineState();
            }
        }

        /// <summary>
        /// Returns the default editor factory id for the object's type and embedded types, also
        /// looking the factory up so that a failing lookup leads here too; any exception or a null
        /// stub yields Guid.Empty.
        /// </summary>
        private static Guid FindEditorViewFactory(IMetaObjectStub mos)
        {
            if (mos != null)
            {
                // test for the desired factory
                try
                {
                    Guid factoryGuid = SystemInstances.Engine.Frame.ViewFactoryManager.GetDefaultEditorViewFactory(mos.ObjectType, mos.EmbeddedObjectTypes);
                    IEditorViewFactory factory = SystemInstances.Engine.Frame.ViewFactoryManager.GetEditorViewFactory(factoryGuid);
                    return factoryGuid;
                }
                catch
                {
                }
            }
            return Guid.Empty;
        }

       

        #region Fields

        private string _stFindWhat = String.Empty;
        private string _stReplaceWith = String.Empty;
        private bool _bMatchCase;
        private bool _bMatchWholeWord;
        private bool _bSearchUp;
        private bool _bUseRegularExpressions;
        private bool _bKeepModifiedObjectsOpen;
        private ISearchFilter _filter;
        /// <summary>
        /// _matcher and _searchSet are caches: null means stale, and the Matcher and SearchSet
        /// properties rebuild them.
        /// </summary>
        private ISearchMatcher _matcher;
        private SearchSet _searchSet;

        private static readonly Guid GUID_ENTIREDPROJECTSEARCHFILTER = new Guid("{1CEF3B81-31FE-4b76-93ED-0E8667FC2BFD}");


        // runtime state
        private int _nCurrentObject = -1;
        /// <summary>
        /// Cursor into the search set: object index, block index within that object and character
        /// offset within the block; -1 means not positioned.
        /// </summary>
        private int _nCurrentBlock = -1;
        private int _nCurrentOffset = -1;

        private static FindReplace s_singleton;
        #endregion
    }

    /// <summary>
    /// An ISearchMatcher for simple string comparison.
    /// </summary>
    internal class SimpleSearchMatcher : ISearchMatcher
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public SimpleSearchMatcher(string stFindWhat, string stReplaceWith, bool bMatchCase, bool bMatchWholeWord, bool bSearchUp)
        {
            // Matches the find text literally and always offers the same replacement text; null
            // arguments are rejected.
            if (stFindWhat == null)
            {
                throw new ArgumentNullException("stFindWhat");
            }
            if (stReplaceWith == null)
            {
                throw new ArgumentNullException("stReplaceWith");
            }

            _stFindWhat = stFindWhat;
            _stReplaceWith = stReplaceWith;
            _bMatchCase = bMatchCase;
            _bMatchWholeWord = bMatchWholeWord;
            _bSearchUp = bSearchUp;

            // Without MatchCase the find text is lowered once here and NextMatch lowers each
            // block, so both sides compare in lower case by invariant culture rules.
            if (!_bMatchCase)
            {
                _stFindWhat = _stFindWhat.ToLowerInvariant();
            }
        }

        #endregion

        #region ISearchMatcher Members

        /// <summary>
        /// Looks for the find text from nOffset, forward with IndexOf or backward with LastIndexOf,
        /// and on success leaves nOffset at the match start; otherwise nOffset becomes -1 and false
        /// is returned. nLength is always the find text length and stReplacement the fixed
        /// replacement, whether or not a match is found.
        /// </summary>
        public bool NextMatch(string stBlock, ref int nOffset, out int nLength, out string stReplacement)
        {
            if (stBlock == null)
            {
                throw new ArgumentNullException("stBlock");
            }

            if (!_bMatchCase)
            {
                stBlock = stBlock.ToLowerInvariant();
            }

            // An offset outside the block, including one equal to its length, means no match; this
            // also ends the whole-word retries below at the block edges.
            if (nOffset < 0 || nOffset >= stBlock.Length)
            {
                nOffset = -1;
            }
            else if (_bSearchUp)
            {
                if (stBlock == _stFindWhat) // LastIndexOf does not work if the strings are equal.
                {
                    nOffset = 0;
                }
                else
                {
                    nOffset = stBlock.LastIndexOf(_stFindWhat, nOffset);
                }
            }
            else
            {
                nOffset = stBlock.IndexOf(_stFindWhat, nOffset);
            }

            nLength = _stFindWhat.Length;
            stReplacement = _stReplaceWith;

            if (nOffset >= 0)
            {
                // Both neighbours must be delimiters, with the block edges counting as spaces;
                // otherwise the search restarts one character further in the search direction.
                // E.g. in "abc ab" forward for "ab": the hit at 0 is followed by 'c', so the retry
                // from 1 finds 4, bounded by a space and the end.
                if (_bMatchWholeWord)
                {
                    char cLeft = nOffset > 0 ? stBlock[nOffset - 1] : ' ';
                    char cRight = nOffset + _stFindWhat.Length < stBlock.Length ? stBlock[nOffset + _stFindWhat.Length] : ' ';
                    if (!IsWordDelimiter(cLeft) || !IsWordDelimiter(cRight))
                    {
                        if (_bSearchUp)
                        {
                            nOffset = nOffset - 1;
                        }
                        else
                        {
                            nOffset = nOffset + 1;
                        }
                        // The block passed on is already lowered, so lowering it again in the
                        // retry changes nothing.
                        return NextMatch(stBlock, ref nOffset, out nLength, out stReplacement);
                    }
                }
                return true;
            }

            return false;
        }

        #endregion

        #region Private methods

        private bool IsWordDelimiter(char c)
        {
            // a word delimiter is any character that isn't a letter, a digit or an underscore
            return !Char.IsLetterOrDigit(c) && c != '_';
        }

        #endregion

        #region Fields

        private string _stFindWhat;
        private string _stReplaceWith;
        private bool _bMatchCase;
        private bool _bMatchWholeWord;
        private bool _bSearchUp;

        #endregion
    }

    /// <summary>
    /// A collection of projects, objects, and search boundaries for find and replace.
    /// </summary>
    public class SearchSet
    {
        #region Constructors

        /// <summary>
        /// Holds at most one item per object, each with an optional selection range and optional
        /// loaded object, and caches the text blocks of the object last asked for.
        /// </summary>
        public SearchSet()
        {
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Removes the object's entry if present; the block cache is not touched here.
        /// </summary>
        internal void Remove(int projectHandle, Guid objectGuid)
        {
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                if (projectHandle == _list[i].ProjectHandle && objectGuid == _list[i].ObjectGuid)
                {
                    _list.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds the object or updates its existing entry with the new range; no loaded object is
        /// kept, so GetBlocks reads it from the object manager. Every Put clears the cache, even
        /// for another object.
        /// </summary>
        internal void Put(IMetaObjectStub mos, long selectionPosition, int selectionLength)
        {
            if (mos == null)
            {
                throw new ArgumentNullException("mos");
            }

            Item item = FindItem(mos.ProjectHandle, mos.ObjectGuid);
            if (item == null)
            {
                item = new Item(mos.ProjectHandle, mos.ObjectGuid);
                _list.Add(item);
            }

            item.SelectionPosition = selectionPosition;
            item.SelectionLength = selectionLength;
            item.MetaObject = null;

            // cached object must be refreshed
            InvalidateCache();
        }

        /// <summary>
        /// Like the stub overload but keeps the given object, so GetBlocks reads text from this
        /// instance, such as a copy just changed by a replacement.
        /// </summary>
        internal void Put(IMetaObject metaObject, long selectionPosition, int selectionLength)
        {
            if (metaObject == null)
            {
                throw new ArgumentNullException("metaObject");
            }

            Item item = FindItem(metaObject.ProjectHandle, metaObject.ObjectGuid);
            if (item == null)
            {
                item = new Item(metaObject.ProjectHandle, metaObject.ObjectGuid);
                _list.Add(item);
            }

            item.SelectionPosition = selectionPosition;
            item.SelectionLength = selectionLength;
            item.MetaObject = metaObject;

            // cached object must be refreshed
            InvalidateCache();
        }

        #endregion

        #region Private methods

        private Item FindItem(int projectHandle, Guid objectGuid)
        {
            foreach (Item item in _list)
            {
                if (item.ProjectHandle == projectHandle && item.ObjectGuid == objectGuid)
                {
                    return item;
                }
            }
            return null;
        }

        #endregion

        #region Internal properties

        internal int ObjectCount
        {
            get { return _list.Count; }
        }


        #endregion

        #region Internal methods

        /// <summary>
        /// Looks the stub up afresh on each call; index must lie in 0..ObjectCount-1.
        /// </summary>
        internal IMetaObjectStub GetObject(int index)
        {
            return SystemInstances.ObjectMgr.GetMetaObjectStub(_list[index].ProjectHandle, _list[index].ObjectGuid);
        }

        /// <summary>
        /// Returns the cached blocks when the same object was asked for last; otherwise builds them
        /// from its entry, using the stored object if any. An entry with a selection (position not
        /// -1 and length not 0) asks IFindReplace2 for blocks in that range, else IFindReplace for
        /// all blocks; without the needed interface, or for an object not in the set, the result is
        /// empty. The result, empty or not, replaces the cache.
        /// </summary>
        internal SearchableTextBlock[] GetBlocks(IMetaObjectStub mos)
        {
            if (mos == null)
            {
                throw new ArgumentNullException("mos");
            }

            // get from cache?
            if (_cachedObject != null && _cachedObject.ProjectHandle == mos.ProjectHandle && _cachedObject.ObjectGuid == mos.ObjectGuid && _cachedTextBlocks != null)
            {
                return _cachedTextBlocks;
            }

            List<SearchableTextBlock> blocks = new List<SearchableTextBlock>();

            for (int i = 0; i < _list.Count; i++)
            {
                if (mos.ProjectHandle == _list[i].ProjectHandle && mos.ObjectGuid == _list[i].ObjectGuid)
                {
                    IMetaObject mo = _list[i].MetaObject;
                    if (mo == null)
                    {
                        mo = SystemInstances.ObjectMgr.GetObjectToRead(mos.ProjectHandle, mos.ObjectGuid);
                    }
                    SearchableTextBlock[] newBlocks = null;
                    if (_list[i].SelectionPosition != -1 && _list[i].SelectionLength != 0)
                    {
                        if (mo.Object is IFindReplace2)
                        {
                            newBlocks = ((IFindReplace2)mo.Object).GetSearchableTextBlocks(_list[i].SelectionPosition, _list[i].SelectionLength);
                        }
                    }
                    else if (mo.Object is IFindReplace)
                    {
                        newBlocks = ((IFindReplace)mo.Object).GetSearchableTextBlocks();
                    }
                    if (newBlocks != null)
                    {
                        blocks.AddRange(newBlocks);
                    }
                    // remove empty blocks (otherwise search will hang)
                    for (int j = blocks.Count - 1; j >= 0; j--)
                    {
                        // Blocks with null text are kept; _DoFindNext treats them as empty.
                        if (blocks[j].Text != null && blocks[j].Text.Length == 0)
                        {
                            blocks.RemoveAt(j);
                        }
                    }
                }
            }

            // put into cache
            _cachedObject = mos;
            _cachedTextBlocks = blocks.ToArray();

            return _cachedTextBlocks;
        }

        #endregion

        #region Private methods

        private void InvalidateCache()
        {
            _cachedObject = null;
            _cachedTextBlocks = null;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Items keep the order of their first Put, which fixes the order objects are searched.
        /// </summary>
        private List<Item> _list = new List<Item>();
        private IMetaObjectStub _cachedObject;
        private SearchableTextBlock[] _cachedTextBlocks;

        #endregion

        #region Private classes

        /// <summary>
        /// Represents a search range.
        /// </summary>
        private class Item
        {
            /// <summary>
            /// Identity (project handle and object guid) is fixed at creation; range and loaded
            /// object are updated by Put.
            /// </summary>
            internal Item(int projectHandle, Guid objectGuid)
            {
                ProjectHandle = projectHandle;
                ObjectGuid = objectGuid;
            }

            internal int ProjectHandle { get; private set; }

            internal Guid ObjectGuid { get; private set; }

            internal long SelectionPosition { get; set; }

            internal int SelectionLength { get; set; }

            internal IMetaObject MetaObject { get; set; }
        }
        #endregion
    }

    /// <summary>
    /// Base class for all search set filters.
    /// </summary>
    public abstract class AbstractSearchFilter : GenericObject2, ISearchFilter
    {
        #region ISearchFilter Members

        public abstract string PersistentName { get; set; }

        public abstract string DisplayName { get; }

        public abstract void Fill(IMetaObjectStub mos, SearchSet searchSet);

        public abstract void Fill(IMetaObject metaObject, SearchSet searchSet);

        public abstract void Fill(SearchSet searchSet);

        public void Unfill(int nProjectHandle, Guid objectGuid, SearchSet searchSet)
        {
            searchSet.Remove(nProjectHandle, objectGuid);
        }

        #endregion

        #region Protected static methods

        /// <summary>
        /// Only objects whose type implements IFindReplace enter the set; others are ignored. The
        /// stub overload checks the declared object type, the object overload the loaded instance.
        /// </summary>
        protected void AcceptObject(IMetaObjectStub mos, SearchSet searchSet, long nSelectionPosition, int nSelectionLength)
        {
            if (mos == null)
            {
                throw new ArgumentNullException("mos");
            }
            if (searchSet == null)
            {
                throw new ArgumentNullException("searchSet");
            }

            // check type
            if (typeof(IFindReplace).IsAssignableFrom(mos.ObjectType))
            {
                searchSet.Put(mos, nSelectionPosition, nSelectionLength);
            }
        }

        protected void AcceptObject(IMetaObject metaObject, SearchSet searchSet, long nSelectionPosition, int nSelectionLength)
        {
            if (metaObject == null)
            {
                throw new ArgumentNullException("metaObject");
            }
            if (searchSet == null)
            {
                throw new ArgumentNullException("searchSet");
            }

            // check type
            if (metaObject.Object is IFindReplace)
            {
                searchSet.Put(metaObject, nSelectionPosition, nSelectionLength);
            }
        }

        #endregion
    }

    /// <summary>
    /// SearchSetFilter for entire projects.
    /// </summary>
    [TypeGuid("{1CEF3B81-31FE-4b76-93ED-0E8667FC2BFD}")]
    [StorageVersion("3.3.0.0")]
    public class EntireProjectSearchFilter : AbstractSearchFilter
    {
        #region AbstractSearchFilter Members

        /// <summary>
        /// The persistent name is the display name; assigned values are ignored.
        /// </summary>
        public override string PersistentName
        {
            get { return DisplayName; }
            set { }
        }

        public override string DisplayName
        {
            get { return Properties.Resources.EntireProject; }
        }

        public override void Fill(IMetaObjectStub mos, SearchSet searchSet)
        {
            // -1 and 0 mean no selection, so GetBlocks searches the whole object.
            AcceptObject(mos, searchSet, -1, 0);
        }

        public override void Fill(IMetaObject metaObject, SearchSet searchSet)
        {
            AcceptObject(metaObject, searchSet, -1, 0);
        }

        /// <summary>
        /// Offers every object of the primary project to the set in the order the object manager
        /// returns them; with no primary project the set stays empty.
        /// </summary>
        public override void Fill(SearchSet searchSet)
        {
            IProject proj = SystemInstances.Engine.Projects.PrimaryProject;
            if (proj != null)
            {
                foreach (Guid guid in SystemInstances.ObjectMgr.GetAllObjects(proj.Handle))
                {
                    IMetaObjectStub mos = SystemInstances.ObjectMgr.GetMetaObjectStub(proj.Handle, guid);
                    Fill(mos, searchSet);
                }
            }
        }

        #endregion
    }


     /// <summary>
     /// Command category whose id is read from its own TypeGuid attribute by reflection;
     /// Description and Text are fixed strings.
     /// </summary>
     [TypeGuid("{58F04C64-918E-40d7-B425-84775359B04B}")]
    public class RenveniaCommandCategory : ICommandCategory
    {

         #region Properties
         public static Guid Guid
         {
             get
             {
                 return ((TypeGuidAttribute)typeof(RenveniaCommandCategory).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
             }
         }

         #endregion

        #region ICommandCategory Members

        public string Description
        {
            get { return "Commands for Configuration Program 7050xx"; }
        }

        public string Text
        {
            get { return "Configuration Program 7050xx"; }
        }

        #endregion
    }
}
