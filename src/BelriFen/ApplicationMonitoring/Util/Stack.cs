/*
 * Models a call stack as an ordered list of frames, where index 0 is the lowest (deepest) frame
 * and the last index is the highest. StackFrame holds the text parts of one frame and formats them
 * back as "module!method(args) in file:line". A Stack is filled either by Add on an empty instance
 * or by Parse, which turns text lines into frames and returns a read-only stack. Each landmark
 * property runs AnalyzeStack, which walks the frames once and classifies them with IsSystemFrame
 * or IsSystemFrameDefault and with the thread-start test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

namespace BelriFen.ApplicationMonitoring.Util
{
    /// <summary>
    /// Every part is kept as a string, including SourceLine.
    /// </summary>
    public class StackFrame
    {
        public StackFrame(string module, string method, string arguments, string sourceFileName, string sourceLineNumber)
        {
            this.Module = module;
            this.Method = method;
            this.Arguments = arguments;
            this.SourceFile = sourceFileName;
            this.SourceLine = sourceLineNumber;
        }

        public string Module { get; private set; }
        public string Method { get; private set; }
        public string Arguments { get; private set; }
        public string SourceFile { get; private set; }
        public string SourceLine { get; private set; }

        /// <summary>
        /// True when Method has no dot, as with "Thread::intermediateThreadProc". AnalyzeStack
        /// never counts such frames as application frames.
        /// </summary>
        public bool IsAnonymous
        {
            get { return !Method.Contains('.'); }
        }
        
        /// <summary>
        /// An empty module, file or line is left out, but the parentheses are always written, so
        /// null Arguments prints as "()". For example, module "app", method "N.T.M", arguments "int
        /// x", file "a.cs" and line "42" give "app!N.T.M(int x) in a.cs:42".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(this.Module))
            {
                sb.AppendFormat("{0}!", this.Module);
            }

            sb.AppendFormat("{0}({1})", this.Method, this.Arguments);

            if (!string.IsNullOrEmpty(this.SourceFile))
            {
                sb.AppendFormat(" in {0}", this.SourceFile);
            }

            if (!string.IsNullOrEmpty(this.SourceLine))
            {
                sb.AppendFormat(":{0}", this.SourceLine);
            }

            return sb.ToString();
        }
    }

    public class Stack
    {
        private List<StackFrame> _frames;
        /// <summary>
        /// _readOnly makes Add throw on parsed stacks. _dirty must be true for AnalyzeStack to do
        /// any work.
        /// </summary>
        private bool _readOnly;
        private bool _dirty;

        /// <summary>
        /// These are landmark frames filled in by AnalyzeStack. They stay null when the list is
        /// empty or when no frame qualifies.
        /// </summary>
        private StackFrame _lowestFrame;
        private StackFrame _highestFrame;
        private StackFrame _lowestApplicationFrame;
        private StackFrame _highestApplicationFrame;
        private StackFrame _highestNonThreadFrame;
        private StackFrame _frameBeforeHighestApplicationFrame;
        private StackFrame _frameAfterLowestApplicationFrame;

        /// <summary>
        /// A stack made here has no frames and _dirty is false, so every landmark property returns
        /// null until Add is called.
        /// </summary>
        public Stack()
        {
            _frames = new List<StackFrame>();
            _readOnly = false;
        }

        /// <summary>
        /// Copies the sequence into a new list and marks it for analysis. The resulting stack
        /// rejects Add.
        /// </summary>
        public Stack(IEnumerable<StackFrame> frames)
        {
            _frames = frames.ToList();
            _dirty = true;
            _readOnly = true; // parsed stacks can't be modified.
        }

        public Func<StackFrame, bool> IsSystemFrame { get; set; }
        /// <summary>
        /// This is a read-only view over the live list, so frames added later show through it.
        /// </summary>
        public IEnumerable<StackFrame> Frames 
        {
            get
            {
                return _frames.AsReadOnly();
            }
        }
        /// <summary>
        /// Each landmark getter runs AnalyzeStack before it returns its field, so the values
        /// include frames added since the last read.
        /// </summary>
        public StackFrame LowestFrame
        {
            get { AnalyzeStack(); return _lowestFrame; }
        }
        public StackFrame LowestApplicationFrame
        {
            get { AnalyzeStack(); return _lowestApplicationFrame; }
        }
        public StackFrame HighestApplicationFrame
        {
            get { AnalyzeStack(); return _highestApplicationFrame; }
        }
        public StackFrame HighestNonThreadFrame
        {
            get { AnalyzeStack(); return _highestNonThreadFrame; }
        }
        public StackFrame HighestFrame
        {
            get { AnalyzeStack(); return _highestFrame; }
        }
        public StackFrame FrameBeforeHighestApplicationFrame
        {
            get { AnalyzeStack(); return _frameBeforeHighestApplicationFrame; }
        }
        public StackFrame FrameAfterLowestApplicationFrame
        {
            get { AnalyzeStack(); return _frameAfterLowestApplicationFrame; }
        }

        /// <summary>
        /// Setting _dirty makes the next landmark read take the new frame into account.
        /// </summary>
        public void Add(StackFrame frame)
        {
            if (_readOnly)
            {
                throw new InvalidOperationException("No more frames can be added to this stack");
            }
            _frames.Add(frame);
            _dirty = true;
        }

        public static Stack Parse(string entireStack, bool deepestFirst, string requirePrefix = null)
        {
            // The text is split on '\n' with empty entries dropped. Each line's trailing '\r' is
            // removed later by Trim.
            return Parse(entireStack.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), deepestFirst, requirePrefix);
        }

        /// <summary>
        /// With deepestFirst the input order is kept, so the first line becomes index 0. Otherwise
        /// each frame is inserted at index 0, which reverses the order and makes the last line the
        /// lowest frame.
        /// </summary>
        public static Stack Parse(string[] frames, bool deepestFirst, string requirePrefix = null)
        {
            List<StackFrame> parsed = new List<StackFrame>();
                
            for (int i = 0; i < frames.Length; i++)
            {
                string f = frames[i].Trim();
                // The prefix is checked after trimming but before a leading "at " is removed, so a
                // line "at X" passes only a prefix that matches "at ".
                if (requirePrefix != null && !f.StartsWith(requirePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string module = null;
                string method = null;
                string arguments = null; // NOTE: The arguments can be specified and be empty meaning no args, or can be null meaning unknown.
                string sourceFileName = null;
                string sourceLineNumber = null;

                // For example, "at mod!Ns.T.M(int x) in C:\src\a.cs:42" ends up as module "mod",
                // method "Ns.T.M", arguments "int x", file "C:\src\a.cs" and line "42".
                if (f.IndexOf("at ") == 0)
                {
                    f = f.Substring("at ".Length).Trim();
                }
                // Only the text before the first '!' is taken as the module, and the later
                // searches start just after it.
                int idx = f.IndexOf('!');
                int nextAt = 0;
                if (idx >= 0)
                {
                    module = f.Substring(0, idx);
                    nextAt = idx + 1;
                }
                else
                {
                    module = null;
                    nextAt = 0;
                }

                // " in " is tried before " at ".
                int at = f.IndexOf(" in ", nextAt, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                {
                    at = f.IndexOf(" at ", nextAt, StringComparison.OrdinalIgnoreCase);
                }
                
                string methodWithArgs;
                if (at >= 0)
                {
                    methodWithArgs = f.Substring(nextAt, at - nextAt);
                    // Skipping " at ".Length also works for " in ", because both separators are
                    // four characters long.
                    sourceFileName = f.Substring(at + " at ".Length).Trim();
                }
                else
                {
                    methodWithArgs = f.Substring(nextAt);
                }

                int beginArgs = methodWithArgs.IndexOf('(');
                // A '(' at index 0 does not count as an argument list, so the else branch keeps
                // the whole text as the method and leaves arguments null.
                if (beginArgs > 0)
                {
                    method = methodWithArgs.Substring(0, beginArgs);
                    int endArgs = methodWithArgs.IndexOf(')', beginArgs);
                    // With no closing ')', the arguments stay null (unknown) while the method is
                    // still set. "M()" gives empty arguments.
                    if (endArgs > 0)
                    {
                        int len = endArgs - (beginArgs + 1);
                        if (len > 0)
                        {
                            arguments = methodWithArgs.Substring(beginArgs + 1, len);
                        }
                        else
                        {
                            arguments = string.Empty;
                        }
                    }
                }
                else
                {
                    method = methodWithArgs;
                    arguments = null;
                }


                string fileName = sourceFileName;
                string lineNumber = null;
                
                if (!String.IsNullOrEmpty(sourceFileName))
                {
                    // The line number follows the last colon, which keeps a drive-letter colon in
                    // the file name. For example, "C:\src\a.cs:42" splits into "C:\src\a.cs" and
                    // "42".
                    int lastColon = sourceFileName.LastIndexOf(":");
                    if (lastColon > 0)
                    {
                        fileName = sourceFileName.Substring(0, lastColon);
                        lineNumber = sourceFileName.Substring(lastColon + 1);
                    }
                }



                StackFrame sf = new StackFrame(module, method, arguments, fileName, lineNumber);
                if (deepestFirst)
                {
                    parsed.Add(sf);
                }
                else
                {
                    parsed.Insert(0, sf);
                }
            }

            return new Stack(parsed);
        }


        /// <summary>
        /// Walks the frames from index 0 upward in a single pass, and an application frame is one
        /// that is neither a system frame nor anonymous. For example, [A system, B app, C app, D
        /// system] gives lowest application frame B with FrameAfterLowestApplicationFrame A, and
        /// highest application frame C with FrameBeforeHighestApplicationFrame D.
        /// </summary>
        private void AnalyzeStack()
        {
            if (!_dirty)
            {
                return;
            }

            if (_frames.Count > 0)
            {
                _lowestFrame = _frames[0];
                _highestFrame = _frames[_frames.Count - 1];

                // contiguousFrame holds the frame at the previous index, or null on the first
                // pass.
                StackFrame contiguousFrame = null;
                StackFrame lowestApplication = null;
                StackFrame highestApplication = null;
                StackFrame highestNonThread = null;

                for (int i = 0; i < _frames.Count; i++)
                {
                    StackFrame f = _frames[i];

                    bool isSystem = IsSystemFrameInternal(f);
                    bool isThreadStart = IsThreadStartFrameInternal(f);

                    if (lowestApplication == null && !isSystem && !f.IsAnonymous)
                    {
                        lowestApplication = f;
                        // Records the frame one index below, which is null when the lowest
                        // application frame sits at index 0.
                        _frameAfterLowestApplicationFrame = contiguousFrame;
                    }

                    if (!isSystem && !f.IsAnonymous)
                    {
                        highestApplication = f;
                        // A higher application frame has no outer neighbour until the next frame.
                        _frameBeforeHighestApplicationFrame = null;
                    }

                    // This ends as the last frame that is not a thread-start frame, so OS thread
                    // entry frames at the top are passed over.
                    if (!isThreadStart)
                    {
                        highestNonThread = f;
                    }

                    // Matches only the frame right after the current highest application frame. If
                    // the highest application frame is the last one, this field stays null.
                    if (highestApplication != null &&
                        object.ReferenceEquals(contiguousFrame, highestApplication))
                    {
                        _frameBeforeHighestApplicationFrame = f;
                    }

                    contiguousFrame = f;
                }

                _lowestApplicationFrame = lowestApplication;
                _highestApplicationFrame = highestApplication;
                _highestNonThreadFrame = highestNonThread;
            }
        }

        private bool IsSystemFrameInternal(StackFrame frame)
        {
            // A caller-supplied IsSystemFrame takes precedence over the default test.
            if (IsSystemFrame != null)
            {
                return IsSystemFrame(frame);
            }

            return IsSystemFrameDefault(frame);
        }

        /// <summary>
        /// A thread-start frame is one whose module starts with ntdll, kernelbase or kernel32, or a
        /// clr or mscorwks frame whose method is exactly "Thread::intermediateThreadProc". "clr" is
        /// matched ignoring case, while "mscorwks" and the method name are matched
        /// case-sensitively.
        /// </summary>
        private bool IsThreadStartFrameInternal(StackFrame frame)
        {
            if (!String.IsNullOrEmpty(frame.Module))
            {
                if (frame.Module.StartsWith("ntdll", StringComparison.OrdinalIgnoreCase) ||
                    frame.Module.StartsWith("kernelbase", StringComparison.OrdinalIgnoreCase) ||
                    frame.Module.StartsWith("kernel32", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else if (frame.Module.Equals("clr", StringComparison.OrdinalIgnoreCase) ||
                        frame.Module.Equals("mscorwks"))
                {
                    if (frame.Method != null && frame.Method.Equals("Thread::intermediateThreadProc"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When a module is present, only its "Microsoft." or "System." prefix decides and the
        /// method is ignored. Without a module, the method is tested for those prefixes or for
        /// "DomainNeutralILStubClass". For example, module "System.Web" counts as a system frame,
        /// but module "app" with method "System.X" does not.
        /// </summary>
        public static bool IsSystemFrameDefault(StackFrame frame)
        {
            if (!String.IsNullOrEmpty(frame.Module))
            {
                if (frame.Module.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                    frame.Module.StartsWith("System.", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }

            if (frame.Method.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                frame.Method.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
                frame.Method.StartsWith("DomainNeutralILStubClass", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
