using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Drawing;
using ZGraphPlus;
using ZedGraph;
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace ELNODOR.VDAS.VdasPlus
{
    /// <summary>
    /// The Render class is the graphics engine for VDAS.
    /// 
    /// All graph math and rendering is performed on a separate thread for performance.
    /// This class also handles reporting the rendering frame rate back to VDAS.
    /// 
    /// In VDASPlus, the class makes use of VdasPlusParams.VdasChannel.Data
    /// </summary>
    public class Render : IDisposable
    {
        public enum DisplayMode { Scope, Phosphor, Persistence };
        private DisplayMode displayMode = DisplayMode.Phosphor; // Phosphor or scope

        // Used for tracking rendering speed:
        public delegate void NoParamsDelegate();
        public event NoParamsDelegate OnReadyToPaintUI;    // Signals when the graph has finished drawing one rendered sweep
        private const int reservedWidth = 1;
        private const int reservedHeight = 0;
        // Vertical resolution of the persistence bins
        private const int PersistenceYSteps = 128;
        private AutoResetEvent uiGraphUpdated = new AutoResetEvent(false);
        private bool continueUpdatingGraph = false;
        private AutoResetEvent graphRenderedOffscreen = new AutoResetEvent(false);
        private bool rendererPause = false;
        private AutoResetEvent renderThreadContinue = new AutoResetEvent(false);
        private AutoResetEvent renderThreadPaused = new AutoResetEvent(false);
        // Used to abort the renderThread method gracefully:
        private bool graphThreadStopping = false;
        private AutoResetEvent renderWait = new AutoResetEvent(false);

        // For providing live graph updates:
        private GraphPane offscreenPane;

        // Param objects:
        private object rendererPauseLockObj = new object();
        private volatile int graphWidth = 640;
        private volatile int graphHeight = 480;

        private volatile int lastRenderWidth = 0;
        private volatile int lastRenderHeight = 0;
        private int lastTriggerIndex = 0;           // Used to keep track of the last sample index that we triggered on

        private volatile bool lastUpdatedEven = false;
        private volatile bool imageEvenIsNew = true;
        private volatile bool imageOddIsNew = true;

        // Used to communicate to the render thread when a single shot trigger fires.
        private TQQueue<int> triggerIndexQueue;
        private int singleShotTriggerIndex = -1;

        private CircularArray<double> plChA;//Pointer used for updating plot's Chart A data
        private CircularArray<double> plChB;//Pointer used for updating plot's Chart B data
        private VdasPlusParams parameters;

        // minimum offset of datapts to be rendered
        private volatile int scrollPoint = 0;

        private bool chartNeedsReconfiguring = false;

        private int gridMinorInterval = 25;
        private int gridMajorInterval = 125;

        private Pen whitePen = null;
        private Color backColor = System.Drawing.Color.FromArgb(255, 73, 73, 73);
        private Color gridColor = Color.Black;

        private volatile bool acquiringData = false;            // Whether graph is updated on a trigger (true) or updated once per frame (false).

        private LockableGraphics evenLockGfx = new LockableGraphics();
        private LockableGraphics oddLockGfx = new LockableGraphics();

        private Graphics targetGraphicsObj;                     // Graphics object that we draw to.  This is typically the plot box (picture box)'s

        // cursor things
        private volatile int mouseX = -1; // X position of the mouse inside of the graphing region
        private int startDragY = 0;                    // starting Y position of a drag event (used to set Yoffset in channelparams)
        private double startDragOffset = 0d; // initial y-offset of channel when dragging
        private int startDragX = 0;              // starting x position when dragging; used in horizonal scrolling
        private int startDragXInitialOrigin = 0; // starting x-index of graph

        // fps calc for debugging
        private DateTime firstRender;
        private int evenRenderCnt;
        private int oddRenderCnt;

        private int markerBottomAMouse = -1; // markerBottom A position on the bottom of the graph
        private int markerBottomBMouse = -1; // markerBottom B position on the bottom of the graph

        private Point clickPt = Point.Empty;
        private LineObj mousePosLine;
        int verticalCursorPosA = int.MaxValue;     // x position of vertical cursor A, int.MaxValue = inactive
        int verticalCursorPosB = int.MaxValue;     // x position of vertical cursor B, int.MaxValue = inactive
        float leftCursorPosA = float.MaxValue;     // y position of markerLeft A mouse, float.MaxValue = inactive
        float leftCursorPosB = float.MaxValue;     // y position of markerLeft B mouse, float.MaxValue = inactive
        LineObj vertCusorLineA;
        LineObj vertCusorLineB;
        LineObj lefCursorLineA;
        LineObj lefCursorLineB;
        bool draggingLeftAxis = true;              // True for dragging the left markerLeft, false for dragging the right markerLeft
        DateTime lastUpdateTime = DateTime.UtcNow; // Used for FPS and trigger animation smoothness calculations
        int renderCnt = -1;

        volatile float cursorX = float.MaxValue;
        volatile int mouseIndexX = -1;

        List<int> triggerPointsForRendering;        // Stored collection of trigger point indices for rendering

        private TimedPointArrayCollection lineCollection = new TimedPointArrayCollection();
        Color cursorColor = Color.White;

        /// <summary>
        /// The time difference between the Left cursor and the right.
        /// This is float.MaxValue until both time cursors have been dragged
        /// </summary>
        private float deltaT = float.MaxValue;

        // for persistence mode.
        private ushort[,] xyArray;
        private ushort maxCount;
        private bool setMustReRenderAgain = false; //shouldReRender could get changed while the render thread is rerendering. Probably won't happen but dont take any chances
        private volatile bool mustReRender;
        private int lastMaxIndexA = -1;
        private int lastMaxIndexB = -1;
        private int lastRenderedIndex = 0;
        private int lastRenderedX = 0;
        private int lastMouseX = -1; // The most recent mouse Xpos
        private int lastMouseXEven = -1; // The most recent mouse Xpos
        private int lastMouseXOdd = -1; // The most recent mouse Xpos
        private int lastVerticalCursorPosA = -1;
        private int lastVerticalCursorPosB = -1;
        private volatile int lastRenderMin;
        private int lastRenderMinEven = 0;
        private int lastRenderMinOdd = 0;
        private int evenDrawCnt = 0;
        private int oddDrawCnt = 0;
        private Fill gradientFill;
        private GradientFillSymbolZ mySymbol;
        private bool forceLowQualityRender = false;
        private double referenceLastOffsetA = 0;
        private double referenceLastOffsetB = 0;
        private double lastYOffsetA = 0;
        private double lastYOffsetB = 0;

        // Used for deciding to drop down to low quality rendering
        private DisplayMode savedDisplayMode;
        private double savedVoltsPerDivA = 0;
        private double savedVoltsPerDivB = 0;
        private RectangleF savedRenderRect;
        private bool savedAcquiringState = false;
        private double savedYOffsetA = 0;
        private double savedYOffsetB = 0;
        private bool savedChAEnabled = false;
        private bool savedChBEnabled = false;



        private double lastRenderDuration = 0; // In milliseconds

        private int previousRenderIndex = -1;

        /// <summary>
        /// Chart's background color
        /// </summary>
        public Color BackColor
        {
            get { return backColor; }
            set
            {
                if (backColor != value)
                {
                    backColor = value;
                    MustReRender();
                }
            }
        }

        /// <summary>
        /// Color of grid lines
        /// </summary>
        public Color GridColor
        {
            get { return gridColor; }
            set
            {
                if (gridColor != value)
                {
                    gridColor = value;
                    MustReRender();
                }
            }
        }

        /// <summary>
        /// Index of left-most point of rendered graph
        /// 
        /// For normal (non unwrapped) data, scrollPoint equals the raw index. For
        /// wrapped (circular), arrays the ScrollPoint accounts for all of the getting
        /// and wrapping that is done
        /// </summary>
        public int ScrollPoint
        {
            get
            {
                // Normal, un-wrapped:
                if (!plChA.HasWrapped)
                {
                    return scrollPoint;
                }
                else
                {   // For wrapped arrays:
                    // A wrapped buffer stores scrollPoint as a raw buffer index. This returns it
                    // as a position counted from the oldest sample at NextValueIndex.
                    return plChA.GetActualIndex(scrollPoint - plChA.NextValueIndex);
                }
            }
        }

        // to signal the render thread that we want to stop rendering and restart rendering at a new x grid width
        public void ChartNeedsReconfiguring()
        {
            chartNeedsReconfiguring = true;
        }

        public void Fire_Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Channel_PropertyChanged(sender, e);
        }

        void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ValuePerVerticalDiv")
            {
                chartNeedsReconfiguring = true;
                MustReRender();
            }
            else if (e.PropertyName == "YOffset")
            {
                MustReRender();
            }
            else if (e.PropertyName == "Enabled")
            {
                MustReRender();
            }

            // When stopped, the render thread waits on uiGraphUpdated, so it is woken here to show
            // the change. Resetting graphRenderedOffscreen means a waiter sees only the frame
            // drawn after this change.
            if (!acquiringData)
            {
                graphRenderedOffscreen.Reset();
                uiGraphUpdated.Set();
            }
        }

        internal TQQueue<int> TriggerIndexQueue
        {
            set
            {
                triggerIndexQueue = value;
            }
        }

        internal int SingleShotTriggerIndex
        {
            get
            {
                return singleShotTriggerIndex;
            }
            set
            {
                singleShotTriggerIndex = value;
            }
        }

        internal Render(VdasPlusParams parameters)
        {
            this.parameters = parameters;
            this.parameters.ChannelA.PropertyChanged += Channel_PropertyChanged;
            this.parameters.ChannelB.PropertyChanged += Channel_PropertyChanged;
        }
        #region Accessors

        public bool AcquiringData
        {
            get { return acquiringData; }
            set
            {
                acquiringData = value;
                // Starting acquisition wakes a render thread that is blocked in the stopped-state
                // wait.
                if (value)
                {
                    continueUpdatingGraph = true;
                    uiGraphUpdated.Set();
                }
            }
        }

        public RectangleF ChartRect
        {
            get
            {
                if (offscreenPane != null)
                    return offscreenPane.Chart.Rect;
                else
                    return new RectangleF();
            }
        }

        public DisplayMode TraceDisplyMode
        {
            get
            {
                return displayMode;
            }
            set
            {
                displayMode = value;
            }
        }

        /// <summary>
        /// Minimum tick interval in samples
        /// </summary>
        public int GridMinorInterval
        {
            get { return gridMinorInterval; }
            set
            {
                gridMinorInterval = value;
                offscreenPane.XAxis.Scale.MinorStep = value;
            }
        }

        /// <summary>
        /// Interval between vertical gridlines in samples
        /// </summary>
        public int GridMajorInterval
        {
            get { return gridMajorInterval; }
            set
            {
                gridMajorInterval = value;
                offscreenPane.XAxis.Scale.MajorStep = value;
                offscreenPane.XAxis.Scale.MinorStep = gridMinorInterval;
            }
        }

        public void SetGridOptions(int samplesPerGrid)
        {
            GridMajorInterval = samplesPerGrid;
            offscreenPane.XAxis.Scale.Min = 0;
            offscreenPane.XAxis.Scale.Max = parameters.Display.SamplePerScreen - 1;

            chartNeedsReconfiguring = true;
        }

        /// <summary>
        /// Sets grid major interval and minor interval as number of samples between gridlines
        /// </summary>
        /// <param name="samplesPerGrid">Major interval</param>
        /// <param name="xMinor">Minor interval</param>
        public void SetGridOptions(int samplesPerGrid, int xMinor)
        {
            offscreenPane.XAxis.Scale.Min = 0;
            offscreenPane.XAxis.Scale.Max = parameters.Display.SamplePerScreen - 1;

            gridMinorInterval = xMinor;
            gridMajorInterval = samplesPerGrid;


            offscreenPane.XAxis.Scale.MinorStep = xMinor;
            offscreenPane.XAxis.Scale.MajorStep = samplesPerGrid;



            chartNeedsReconfiguring = true;
        }

        internal bool GraphThreadStopping
        {
            set { graphThreadStopping = value; }
        }

        public bool LastUpdatedEvenBitmap
        {
            get { return lastUpdatedEven; }
        }

        #endregion

        /// <summary>
        /// Sets the graphics object that the graph will eventually be drawn to.
        /// It will cache this object and has to be reset when the picture box handle is recreated
        /// </summary>
        public void AssignTargetGraphicsObj(Graphics g)
        {
            targetGraphicsObj = g;
            // New buffer contexts are created per target. They must be recreated whenever the
            // target Graphics changes, for example when the picture box handle is recreated.
            // The old ones are freed once the buffers allocated from them have been replaced.
            BufferedGraphicsContext oldEven = evenLockGfx.bufferedGfxContext, oldOdd = oddLockGfx.bufferedGfxContext;
            evenLockGfx.bufferedGfxContext = new BufferedGraphicsContext();
            oddLockGfx.bufferedGfxContext = new BufferedGraphicsContext();

            CreateGraphicsObjects();
            oldEven?.Dispose();
            oldOdd?.Dispose();
        }

        private void CreateGraphicsObjects()
        {
            CreateActualGraphicsObjects(evenLockGfx);
            CreateActualGraphicsObjects(oddLockGfx);
        }

        private void CreateActualGraphicsObjects(LockableGraphics gfx)
        {
            lock (gfx.lockObj)
            {
                // The old buffer is disposed under its lock so the UI thread cannot render it
                // while it is being replaced. The new buffer matches the current graphWidth by
                // graphHeight.
                if (gfx.bufferedGfx != null)
                {
                    gfx.bufferedGfx.Dispose();
                    gfx.bufferedGfx = null;
                }

                BufferedGraphics g = gfx.bufferedGfxContext.Allocate(targetGraphicsObj, new Rectangle(0, 0, graphWidth, graphHeight));
                g.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                g.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                gfx.bufferedGfx = new VDASPlusBufferedGraphics(g);
            }
        }

        /// <summary>
        /// Tell the renderer about a resize operation
        /// </summary>
        /// <param name="s">New graph size</param>
        public void GraphResize(Size s)
        {
            // Pause handshake with the render thread. First make sure the thread will block on
            // renderThreadContinue. Then raise the pause flag under the same lock the thread reads
            // it with. Wake the thread in case it is waiting on uiGraphUpdated, and wait until it
            // signals renderThreadPaused. renderThreadPaused starts unsignalled, so even the first
            // resize waits for a thread that is mid-frame; the woken thread always reaches the
            // pause check after its frame.
            renderThreadContinue.Reset();

            lock (rendererPauseLockObj)
            {
                rendererPause = true;
            }
            uiGraphUpdated.Set();
            renderThreadPaused.WaitOne();

            // The thread stays blocked on renderThreadContinue until the Set at the end of this
            // method. Clearing the flag here therefore cannot let it resume early. The buffers can
            // then be reallocated and the pane resized without a concurrent draw.
            rendererPause = false;

            graphWidth = s.Width;
            graphHeight = s.Height;

            if (targetGraphicsObj != null)
            {
                CreateGraphicsObjects();
            }

            evenLockGfx.haveDrawn = false;
            oddLockGfx.haveDrawn = false;

            offscreenPane.Rect = new RectangleF(0f, 0f, graphWidth, graphHeight);

            DrawChartToOffscreenBuffer(graphWidth, graphHeight);
            MustReRender();

            renderThreadContinue.Set();
        }

        /// <summary>
        /// This forces the current buffer to be re-rendered. It doesn't do a swap
        /// to a new buffer, so it could mess up if you call it within 5ms of normal
        /// graph rendering
        /// </summary>
        public void ForceRenderToGraphics(Graphics g)
        {
            // Same pause handshake as GraphResize: the render thread must be parked before the
            // target Graphics and the buffers are swapped underneath it.
            renderThreadContinue.Reset();

            lock (rendererPauseLockObj)
            {
                rendererPause = true;
            }

            uiGraphUpdated.Set();
            renderThreadPaused.WaitOne();

            rendererPause = false;

            // The current target is kept so that, after one frame is painted to g, the buffers can
            // be reallocated against the original target.
            Graphics gfx = targetGraphicsObj;
            AssignTargetGraphicsObj(g);

            evenLockGfx.haveDrawn = false;
            oddLockGfx.haveDrawn = false;
            MustReRender();

            // Give the new targetgraphicsobj the correct size:
            offscreenPane.Rect = new RectangleF(0f, 0f, graphWidth, graphHeight);

            DrawChartToOffscreenBuffer(graphWidth, graphHeight);
            // Exactly one of the buffers has just been drawn, because haveDrawn was cleared on
            // both beforehand. The one with haveDrawn set is the fresh image. Otherwise the odd
            // buffer is rendered.
            if (evenLockGfx.haveDrawn)
            {
                evenLockGfx.bufferedGfx.Render();
            }
            else
            {
                oddLockGfx.bufferedGfx.Render();
            }
            // Both flags are cleared again because the buffers are about to be reallocated for the
            // original target. The next render-thread pass must therefore redraw from scratch.
            evenLockGfx.haveDrawn = false;
            oddLockGfx.haveDrawn = false;

            AssignTargetGraphicsObj(gfx);

            MustReRender();

            renderThreadContinue.Set();
        }

        #region methods to respond to whatever is done with the mouse

        /// <summary>
        /// Notification to the renderer that the mouse is dragging one of the markerBottom sliders
        /// </summary>
        /// <param name="x">Drag x position of the markerBottom slider</param>
        /// <param name="y">Drag y position of the markerBottom slider</param>
        /// <param name="draggingCursorAxis">Axis being dragged</param>
        /// <param name="draggingCursorA">True if cursor A is being dragged.  False (cursor B) otherwise</param>
        public void CursorDragged(int x, int y, ChartAxis draggingCursorAxis, bool draggingCursorA)
        {
            if (draggingCursorAxis == ChartAxis.xAxis)
            {
                if (draggingCursorA)
                {
                    markerBottomAMouse = x;
                }
                else
                {
                    markerBottomBMouse = x;
                }
            }
        }

        /// <summary>
        /// Notification of the graph window being scrolled.
        /// Programatically moves window left or right on graph
        /// </summary>
        /// <param name="position">New position of the left-most graph point</param>
        public void GraphScrolled(int position)
        {
            if (plChA.HasWrapped)
            {   // This corrects for the trace actually moving vs scrolling
                // A better solution would be to modify the wraparound arrays themselves
                int unwrapedPos = plChA.NextValueIndex + position;

                scrollPoint = plChA.GetActualIndex(unwrapedPos);
            }
            else
            {
                scrollPoint = position;
            }

            MustReRender();
        }

        /// <summary>
        /// Notification to the renderer that the mouse moved
        /// </summary>
        /// <param name="mousePos">Graph X position of the mouse</param>
        public void MouseMoved(int mousePos)
        {
            mouseX = mousePos;
            MustReRender();
        }

        /// <summary>
        /// Notification to the renderer that the mouse clicked on the graph
        /// </summary>
        /// <param name="pt"></param>
        public void MouseClicked(Point pt)
        {
            clickPt = pt;
            MustReRender();
        }

        /// <summary>
        /// Assigns new X position of the markerLeft cursor
        /// </summary>
        /// <param name="a">Position of cursor A</param>
        /// <param name="b">Position of cursor B</param>
        public void AssignVerticalCursorPositions(int a, int b)
        {
            verticalCursorPosA = a;
            verticalCursorPosB = b;
            MustReRender();
        }

        /// <summary>
        /// Assigns new Y position of the markerLeft cursor
        /// </summary>
        /// <param name="a">Position of left marker A</param>
        /// <param name="b">Position of left marker B</param>
        public void AssignLeftCursorPositions(float a, float b)
        {
            leftCursorPosA = a;
            leftCursorPosB = b;
            MustReRender();
        }

        public int MouseX
        {
            get { return mouseX; }
        }

        /// <summary>
        /// Begin horizonally dragging the graph
        /// </summary>
        /// <param name="startX">starting horizontal pos of the mouse</param>
        public void HorizonralDragStart(int startX)
        {
            startDragX = startX;
            startDragXInitialOrigin = scrollPoint;
        }

        /// <summary>
        /// Programatically set scrollPoint based on current x mouse position.
        /// Window will be moved here is mouse is being dragged
        /// </summary>
        /// <param name="newX">Current x mouse position</param>
        public void HorizontallyDragged(int newX, int maxIndex)
        {
            // Pixels are converted to samples across the plot width less two pixels, with integer
            // truncation. For example, a 100 px drag at 1000 samples per screen and a width of 642
            // moves 156 samples.
            int deltaX = (newX - startDragX) * parameters.Display.SamplePerScreen / (graphWidth - 2);

            // We have to reverse the effects of the startDragX - draggin y pixels to the
            // right MOVES THE WINDOW TO THE LEFT by y pixels.
            int movingPoint = startDragXInitialOrigin - deltaX;

            // Make sure were not going past maxIndex:
            if (movingPoint > maxIndex - parameters.Display.SamplePerScreen + 1 &&
                (maxIndex > parameters.Display.SamplePerScreen))
            {
                movingPoint = maxIndex - parameters.Display.SamplePerScreen + 1;
                if (movingPoint < 0) movingPoint = 0;   // Not sure why this^ can ever be < 0...
                // When the view is clamped, the drag origin is re-based to the current mouse
                // position and the clamped point. Further motion then moves away from the limit
                // immediately instead of first covering the overshoot.
                startDragXInitialOrigin = movingPoint;
                startDragX = newX;
            }

            // Make sure were not going before the beginning index:
            int minIndex = plChA.StartIndex;
            if (movingPoint <= minIndex && startDragXInitialOrigin >= minIndex)
            {
                movingPoint = minIndex;
                startDragXInitialOrigin = minIndex;
                startDragX = (newX);
            }

            // Make sure were not going past the end index:
            int maxTrueIndex = plChA.AdjustIndex(plChA.LastValueIndex, 1 - parameters.Display.SamplePerScreen);
            if (movingPoint >= maxTrueIndex && startDragXInitialOrigin <= maxTrueIndex)
            {
                movingPoint = maxTrueIndex;
                startDragXInitialOrigin = maxTrueIndex;
                startDragX = newX;
            }

            scrollPoint = movingPoint;
        }
        #endregion

        /// <summary>
        /// Dialogs the rendering thread that this object is being killed
        /// </summary>
        public void StopGraphThread()
        {
            continueUpdatingGraph = false;
            graphThreadStopping = true;
            uiGraphUpdated.Set();
        }

        public bool PaintGraphImageToUI()
        {
            bool paintCompleted = true;

            try
            {
                // Once stopping, no buffer is painted, since the buffers may already be disposed.
                if (graphThreadStopping)
                {   // Exit if frame is the last one - program is closing...
                    return true;
                }


                LockableGraphics gfxToRenderTo;

                if (lastUpdatedEven)
                {
                    gfxToRenderTo = evenLockGfx;

                    // The frame is reported as incomplete when it was drawn for a different mouse
                    // column or a different scroll origin than the current ones. The caller can
                    // then ask again once the render thread catches up. The buffer is still
                    // painted either way.
                    paintCompleted = (lastMouseXEven == mouseX) // So cursors are correct
                                        && (lastRenderMinEven == scrollPoint);  // So we don't update while the user is dragging
                }
                else
                {
                    gfxToRenderTo = oddLockGfx;

                    paintCompleted = (lastMouseXOdd == mouseX)
                                        && (lastRenderMinOdd == scrollPoint);
                }

                if (gfxToRenderTo != null)
                {
                    lock (gfxToRenderTo.lockObj)
                    {
                        gfxToRenderTo.bufferedGfx.Render();
                    }
                }

                // FPS calc for debugging:
                renderCnt++;
                if (renderCnt == 10) renderCnt = 0;
                if (renderCnt == 0) firstRender = DateTime.UtcNow;
            }
            finally
            {   // The finally block ensures that the UI repaints even if there is an exception
                // !!! We have to keep rendering so the scope can exit correctly
                if (acquiringData)
                {
                    uiGraphUpdated.Set();
                }
            }
            return paintCompleted;
        }

        public Color CursorColor
        {
            set
            {
                cursorColor = value;

                if (vertCusorLineA != null)
                    vertCusorLineA.Line.Color = value;

                if (vertCusorLineB != null)
                    vertCusorLineB.Line.Color = value;

                if (lefCursorLineA != null)
                    lefCursorLineA.Line.Color = value;

                if (lefCursorLineB != null)
                    lefCursorLineB.Line.Color = value;
            }
        }

        #region --------------------  RENDERING THREAD  ---------------------------------------

        // All the rendering is done on this thread:
        internal void GraphRenderTask()
        {
            plChA = parameters.ChannelA.Data;
            plChB = parameters.ChannelB.Data;

            int width = Math.Max(graphWidth, reservedWidth);
            int height = Math.Max(graphHeight, 1);

            scrollPoint = 0;

            continueUpdatingGraph = false;
            graphThreadStopping = false;
            forceLowQualityRender = false;
            lastRenderDuration = 0;

            lastRenderedIndex = 0;
            lastTriggerIndex = 0;
            triggerPointsForRendering = new List<int>();

            uiGraphUpdated.Reset();
            graphRenderedOffscreen.Reset();

            // Setup the graphpane object:
            if (offscreenPane == null)
            {
                offscreenPane = new GraphPane(new RectangleF(0f, 0f, width, height), "", "", "");
            }
            else
            {
                offscreenPane.GraphObjList.Clear();
            }

            mousePosLine = new LineObj();
            mousePosLine.IsVisible = false;
            mousePosLine.ZOrder = ZOrder.B_InFront;
            mousePosLine.Line.Color = Color.Red;
            mousePosLine.Line.Style = DashStyle.Solid;
            offscreenPane.GraphObjList.Add(mousePosLine);

            vertCusorLineA = new LineObj();
            vertCusorLineA.IsVisible = false;
            vertCusorLineA.ZOrder = ZOrder.B_InFront;                                                     
            vertCusorLineA.Line.Color = cursorColor;
            vertCusorLineA.Line.Style = DashStyle.DashDot;
            offscreenPane.GraphObjList.Add(vertCusorLineA);
            
            vertCusorLineB = new LineObj();
            vertCusorLineB.IsVisible = false;
            vertCusorLineB.ZOrder = ZOrder.B_InFront;
            vertCusorLineB.Line.Color = cursorColor;
            vertCusorLineB.Line.Style = DashStyle.Dot;
            offscreenPane.GraphObjList.Add(vertCusorLineB);

            lefCursorLineA = new LineObj();
            lefCursorLineA.IsVisible = false;
            lefCursorLineA.ZOrder = ZOrder.B_InFront;
            lefCursorLineA.Line.Color = cursorColor;
            lefCursorLineA.Line.Style = DashStyle.Solid;
            offscreenPane.GraphObjList.Add(lefCursorLineA);

            lefCursorLineB = new LineObj();
            lefCursorLineB.IsVisible = false;
            lefCursorLineB.ZOrder = ZOrder.B_InFront;
            lefCursorLineB.Line.Color = cursorColor;
            lefCursorLineB.Line.Style = DashStyle.Solid;
            offscreenPane.GraphObjList.Add(lefCursorLineB);



            // Setup GraphPane attributes:
            offscreenPane.Border.IsVisible = false;
            offscreenPane.Title.IsVisible = false;
            offscreenPane.Legend.IsVisible = false;
            offscreenPane.IsIgnoreMissing = false;
            offscreenPane.Fill.IsVisible = false;

            offscreenPane.XAxis.AxisGap = 0;
            offscreenPane.X2Axis.AxisGap = 0;
            offscreenPane.Y2Axis.AxisGap = 0;

            offscreenPane.YAxis.Title.Text = "A";
            offscreenPane.Y2Axis.Title.Text = "B";

            offscreenPane.XAxis.Scale.LabelGap = 0;
            offscreenPane.X2Axis.Scale.LabelGap = 0;
            offscreenPane.Y2Axis.Scale.LabelGap = 0;

            offscreenPane.XAxis.Title.Gap = 0;
            offscreenPane.X2Axis.Title.Gap = 0;
            offscreenPane.Y2Axis.Title.Gap = 0;




            offscreenPane.IsFontsScaled = false;
            offscreenPane.CalcScaleFactor();

            offscreenPane.Margin.Left = 0;
            offscreenPane.Margin.Right = 1;
            offscreenPane.Margin.Top = 0;
            offscreenPane.Margin.Bottom = 0;

            offscreenPane.YAxis.MajorGrid.Color = Color.Black;
            offscreenPane.XAxis.MajorGrid.Color = Color.Black;
            offscreenPane.YAxis.MinorGrid.Color = Color.Black;
            offscreenPane.XAxis.MinorGrid.Color = Color.Black;
            offscreenPane.XAxis.MinorTic.Color = Color.Black;
            offscreenPane.XAxis.MajorTic.Color = Color.Black;

            // persistence mode additions
            if (displayMode == DisplayMode.Persistence)
            {
                // One hit counter per screen column and vertical bin. Its size is fixed from
                // SamplePerScreen at thread start.
                xyArray = new ushort[parameters.Display.SamplePerScreen, PersistenceYSteps];
                maxCount = 0;

                gradientFill = new Fill(Color.FromArgb(255, 0, 25, 50), Color.Yellow, Color.Red);
                gradientFill.Type = FillType.GradientByZ;
                mySymbol = new GradientFillSymbolZ(SymbolType.Circle, gradientFill);
                mySymbol.Size = 1f;
            }

            ReconfigureChart();


            ConfigureVertAxis(offscreenPane.YAxis);

            offscreenPane.Title.IsVisible = false;
            offscreenPane.XAxis.Title.IsVisible = false;
            offscreenPane.XAxis.Scale.IsVisible = false;
            offscreenPane.XAxis.Scale.IsUseTenPower = false;
            offscreenPane.XAxis.Scale.MaxAuto = false;
            offscreenPane.XAxis.Scale.MinAuto = false;
            offscreenPane.XAxis.Scale.IsPreventLabelOverlap = false;
            offscreenPane.XAxis.Scale.IsLinear = true;
            offscreenPane.XAxis.Scale.Min = 0;
            offscreenPane.XAxis.Scale.Max = parameters.Display.SamplePerScreen - 1;
            offscreenPane.XAxis.Scale.MajorStepAuto = false;
            offscreenPane.XAxis.Scale.MinorStepAuto = false;
            offscreenPane.XAxis.Scale.MinGrace = 0;
            offscreenPane.XAxis.Scale.MaxGrace = 0;
            offscreenPane.XAxis.MajorTic.IsAllTics = false;
            offscreenPane.XAxis.MinorTic.IsAllTics = false;
            offscreenPane.XAxis.MinorTic.IsOpposite = false;
            offscreenPane.XAxis.MinorTic.IsInside = true;
            offscreenPane.XAxis.MinorTic.IsOutside = true;
            offscreenPane.XAxis.Scale.MinorStep = GridMinorInterval;
            offscreenPane.XAxis.Scale.MajorStep = GridMajorInterval;
            offscreenPane.XAxis.MajorGrid.IsVisible = true;
            offscreenPane.XAxis.CrossAuto = false;
            offscreenPane.XAxis.MajorGrid.DashOff = 0;
            offscreenPane.YAxis.MajorGrid.DashOff = 0;
            offscreenPane.XAxis.MinorGrid.DashOff = 0;
            offscreenPane.YAxis.MinorGrid.DashOff = 0;



            offscreenPane.XAxis.MinorGrid.IsVisible = false;
            offscreenPane.YAxis.MinorGrid.IsVisible = false;
            offscreenPane.X2Axis.MinorGrid.IsVisible = false;
            offscreenPane.Y2Axis.MinorGrid.IsVisible = false;
            offscreenPane.Chart.Border.IsVisible = false;

            offscreenPane.Y2Axis.Color = Color.Black;
            offscreenPane.Y2Axis.IsVisible = false;
            offscreenPane.YAxis.Color = Color.Black;
            continueUpdatingGraph = true;

            try
            {
                while (true)
                {
                    RenderResult didUpdate = DrawChartToOffscreenBuffer(width, height);

                    // Consume the re-render request here, after the frame is drawn. A request
                    // raised during the frame survives into exactly one more pass, via
                    // setMustReRenderAgain.
                    if (setMustReRenderAgain)
                    {
                        setMustReRenderAgain = false;
                        mustReRender = true;
                    }
                    else
                        mustReRender = false;

                    if (OnReadyToPaintUI != null)
                        OnReadyToPaintUI();

                    if (didUpdate != RenderResult.NotUpdated)
                    {   // Graph is reprinted and we want to report the FPS...
                        graphRenderedOffscreen.Set();
                    }

                    // The pacing depends on what the frame produced. A real update yields the time
                    // slice and loops straight away. A fade-only frame waits up to 50 ms so trails
                    // keep animating, which is about 20 fps. An idle frame waits up to 100 ms,
                    // which is about 10 fps. MustReRender sets renderWait and ends either wait
                    // early.
                    if (didUpdate == RenderResult.Updated)
                    {
                        Thread.Sleep(0);
                    }
                    else if (didUpdate == RenderResult.PhosphorOnly)
                    {   // Will repaint sooner for trace fading animation
                        renderWait.WaitOne(50);
                        renderWait.Reset();
                    }
                    else
                    {
                        renderWait.WaitOne(100);        // Nothing new was drawn, so don't redraw unless there is a new image... Up to 10 fps
                        renderWait.Reset();
                    }

                    // Check if were being told to pause because of a resize:
                    bool pause;
                    // The pause flag is read under rendererPauseLockObj so it is seen consistently
                    // with GraphResize and ForceRenderToGraphics. Those methods set it under that
                    // lock before waiting on renderThreadPaused.
                    lock (rendererPauseLockObj) { pause = rendererPause; }
                    if (pause)
                    {
                        renderThreadPaused.Set();
                        renderThreadContinue.WaitOne();
                    }


                    // While stopped, the thread sleeps here until a channel property change,
                    // MustReRender, AcquiringData becoming true, or StopGraphThread sets
                    // uiGraphUpdated. This is why StopGraphThread must set that event as well as
                    // the stopping flag.
                    if (acquiringData == false)
                    {
                        uiGraphUpdated.WaitOne();
                    }


                    // if the width and stuffs changed, use the new one for the next batch of rendering

                    int newWidth = graphWidth;
                    int newHeight = graphHeight;

                    // Size changes from GraphResize are applied only between frames, so a frame is
                    // never drawn with a pane whose Rect changes halfway through.
                    if (newWidth != width || newHeight != height)
                    {
                        width = newWidth;
                        height = newHeight;
                        offscreenPane.Rect = new RectangleF(0f, 0f, width, height);
                    }

                    // The stop check comes after the waits, so a StopGraphThread call that wakes
                    // the thread from uiGraphUpdated exits on this pass instead of drawing another
                    // frame.
                    if (graphThreadStopping)
                        break;


                    if (chartNeedsReconfiguring)
                        ReconfigureChart();
                }
            }
            finally
            {
                if (mySymbol != null)
                {
                    mySymbol.Dispose();
                    mySymbol = null;
                }
            }
        }

        private RenderResult DrawChartToOffscreenBuffer(int width, int height)
        {
            RenderResult didUpdate = RenderResult.NotUpdated;

            // Any exception from a frame is swallowed and the frame counts as NotUpdated. The
            // loop then simply tries again on the next pass. This includes the explicit range
            // exceptions thrown while collecting post-processor data.
            try
            {
                if (displayMode == DisplayMode.Persistence)
                    RenderGraphImagePersistence(width, height);
                else
                    didUpdate = RenderGraphImage(width, height);
            }
            catch (Exception)
            {   // Retry rendering if the previous pass got interrupted (ie there was an exception during rendering)
                // Exceptions thrown here are typically from uninitialized data that hasn't been cached yet
            }

            return didUpdate;
        }

        /// <summary>
        /// Resets Y-axis and X-axis scaling when its properties change (min, max, cross)
        /// </summary>
        private void ReconfigureChart()
        {
            chartNeedsReconfiguring = false;
            if (displayMode == DisplayMode.Persistence)
            {
                offscreenPane.YAxis.Scale.Min = 0;
                offscreenPane.YAxis.Scale.Max = PersistenceYSteps;
                // Persistence uses a 0 to 128 bin scale. 128/10 is integer division, giving a
                // major step of 12 and a minor step of 2.4.
                offscreenPane.YAxis.Scale.MajorStep = PersistenceYSteps / 10;
                offscreenPane.YAxis.Scale.MinorStep = offscreenPane.YAxis.Scale.MajorStep / 5;

            }
            else
            {
                double vpd = parameters.ChannelA.ValuePerVerticalDiv;

                Axis ay = offscreenPane.YAxisList["A"];
                if (ay != null)
                {
                    // Ten divisions per axis: for example, 0.5 per division gives 0 to 5, with a
                    // minor tick every 0.1.
                    ay.Scale.MajorStep = vpd;
                    ay.Scale.MinorStep = vpd / 5;
                    ay.Scale.Min = 0;
                    ay.Scale.Max = vpd * 10;
                }
                // The X axis crosses at five divisions, the vertical centre of channel A's scale.
                offscreenPane.XAxis.Cross = vpd * 5;


                vpd = parameters.ChannelB.ValuePerVerticalDiv;
                ay = offscreenPane.YAxisList["B"];
                if (ay != null)
                {
                    ay.Scale.MajorStep = vpd;
                    ay.Scale.MinorStep = vpd / 5;
                    ay.Scale.Min = 0;
                    ay.Scale.Max = vpd * 10;
                }



                lock (parameters.ReferenceTraces.SyncObj)
                {
                    foreach (ReferenceTraceParams rt in parameters.ReferenceTraces)
                    {
                        if (rt != null && rt.ReferenceCurve != null)
                        {
                            ay = offscreenPane.YAxisList[rt.UniqueStr];

                            if (ay != null)
                            {
                                vpd = rt.ValuePerVerticalDiv;
                                Scale scale = ay.Scale;
                                scale.MajorStep = vpd;
                                scale.MinorStep = vpd / 5;
                                scale.Min = 0;
                                scale.Max = vpd * 10;
                            }
                        }
                    }
                }

                lock (parameters.PostProcessors.SyncObj)
                {
                    foreach (PostProcessParams pp in parameters.PostProcessors)
                    {
                        if (pp != null && pp.SourceChannel != null)
                        {
                            ay = offscreenPane.YAxisList[pp.UniqueStr];

                            if (ay != null)
                            {
                                vpd = pp.ValuePerVerticalDiv;
                                Scale scale = ay.Scale;
                                scale.MajorStep = vpd;
                                scale.MinorStep = vpd / 5;
                                scale.Min = 0;
                                scale.Max = vpd * 10;
                            }
                        }
                    }
                }
            }

            // The Y axis sits at the horizontal centre. SamplePerScreen / 2 is integer division,
            // so 1001 gives 500.
            offscreenPane.YAxis.Cross = parameters.Display.SamplePerScreen / 2;
        }
        #endregion

        /// <summary>
        /// Returns the total number of ch-A data values
        /// acquired so far.  Does not account for array overflow
        /// </summary>
        public int TotalValCount
        {
            get { return plChA.ValueCount; }
        }

        /// <summary>
        /// X position of the mouse cursor within the plot.
        /// Stores in global var due to speed
        /// </summary>
        public int MouseIndexX
        {
            get { return mouseIndexX; }
        }

        /// <summary>
        /// Integer value X position of the mouse cursor within the plot
        /// </summary>
        public float CursorX
        {
            get { return cursorX; }
        }

        /// <summary>
        /// The time difference between the Left cursor and the right.
        /// This is float.MaxValue until both time cursors have been dragged
        /// </summary>
        public float DeltaT
        {
            get { return deltaT; }
        }

        /// <summary>
        /// Notification to the renderer that everything needs to be recomputed and redrawn
        /// The next frame will be fully rerendered
        /// </summary>
        public void MustReRender()
        {
            // After disposal the events no longer exist, so requests are ignored.
            if (disposed)
                return;

            // A request can arrive while the render thread is in the middle of a frame that
            // already consumed mustReRender. The render loop clears mustReRender after each frame.
            // Without this second flag that request would be lost, and the change would not appear
            // until the next unrelated update.
            if (mustReRender)
            {   // A re-render is already pending, so request another one after it
                setMustReRenderAgain = true;
            }
            else
            {
                mustReRender = true;
            }


            // uiGraphUpdated releases the thread when it is blocked because acquisition is
            // stopped. renderWait cuts short the 50 or 100 ms idle wait. Both are needed for the
            // change to show promptly in either state.
            uiGraphUpdated.Set();   // Redraw the UI
            renderWait.Set();       // Unblock the renderer
        }

        #region Private methods

        /// <summary>
        /// Appends samples to a partly filled trace, continuing after its last X column and
        /// stopping at a full screen or the newest sample. The min and max are merged only once the
        /// trace holds a full screen, so partial sweeps do not narrow the range.
        /// </summary>
        private void PopulatePtArray(TimedPointArray destPtArray, CircularArray<double> plCh, double yOffset, ref double minY, ref double maxY)
        {
            int lastX, plArrIndex;
            int samplePerScreen = parameters.Display.SamplePerScreen;

            int count = destPtArray.Count;

            if (count == 0)
                lastX = 0;
            else
                lastX = (int)destPtArray[count - 1].X + 1;

            // This lets us still update the graph if acquiring is or has stopped:
            {
                for (plArrIndex = plCh.AdjustIndex(destPtArray.MinIndex, destPtArray.Count);
                        lastX < samplePerScreen && plArrIndex < destPtArray.MinIndex + plCh.ValuesSinceIndex(destPtArray.MinIndex); plArrIndex++)
                {
                    destPtArray.Add(lastX++, plCh[plArrIndex], yOffset);
                }
            }
            if (destPtArray.Count == samplePerScreen)
            {
                minY = Math.Min(destPtArray.MinY, minY);
                maxY = Math.Max(destPtArray.MaxY, maxY);
            }

        }


        /// <summary>
        /// Pushes data from one point array to another and updates min and max for point array (if updateMinMax is true)
        /// </summary>
        /// <param name="destPtArray"></param>
        /// <param name="srcPtArray"></param>
        /// <param name="yOffset"></param>
        /// <param name="minY"></param>
        /// <param name="maxY"></param>
        private void PopulatePtArray(TimedPointArray destPtArray, TimedPointArray srcPtArray, double yOffset, ref double minY, ref double maxY, bool mustUpdate)
        {
            for (int i = destPtArray.Count; i < srcPtArray.Count; i++)
            {
                destPtArray.Add(i, srcPtArray[i].Y, yOffset);
            }

            if (mustUpdate || destPtArray.Count == parameters.Display.SamplePerScreen)
            {
                minY = Math.Min(destPtArray.MinY, minY);
                maxY = Math.Max(destPtArray.MaxY, maxY);
            }
        }

        /// <summary>
        /// Walks backwards so removals keep the remaining indices valid. Each removed curve's point
        /// array is released back to the pool, so it must not be used after this call.
        /// </summary>
        private void CurveListClearNonPermanent()
        {
            // Remove all of the curves except the permanent ones:
            for (int i = offscreenPane.CurveList.Count - 1; i >= 0; i--)
            {
                LineItem curve = offscreenPane.CurveList[i] as LineItem;

                if (!curve.Permanent)
                {
                    offscreenPane.CurveList.Remove(curve);

                    // Release TimedPointArray back to stack (the persistence cloud is a plain list):
                    (curve.Points as TimedPointArray)?.Release();
                }
            }
        }

        private void ConfigureVertAxis(Axis axis)
        {
            axis.Scale.IsLinear = true;

            axis.MinorTic.IsAllTics = false;
            axis.Scale.IsPreventLabelOverlap = false;
            axis.MajorGrid.IsVisible = true;
            axis.Scale.MinGrace = 0;
            axis.Scale.MaxGrace = 0;
            axis.CrossAuto = false;
            axis.Scale.IsVisible = false;
            axis.Title.IsVisible = false;
            axis.MajorTic.IsAllTics = false;
            axis.MinorTic.IsAllTics = false;
            axis.MinorTic.IsCrossOutside = false;
            axis.MajorTic.IsCrossInside = false;
            axis.MinorTic.IsOpposite = false;
            axis.MinorTic.IsInside = true;
            axis.MinorTic.IsOutside = true;
            axis.AxisGap = 0;
            axis.Scale.LabelGap = 0;
            axis.Title.Gap = 0;
        }

        private LineItem AddCurve(TimedPointArray ppl, Color curveColor, string AxisName, TraceParams tp = null)
        {
            LineItem lineItem = offscreenPane.AddCurve("", ppl, curveColor, SymbolType.None);

            Axis ay = null;

            lineItem.Line.AssumeAllValuesValid = true;

            lineItem.IsY2Axis = false;

            // establish vertical axis
            int yAxisIndex = lineItem.YAxisIndex = offscreenPane.YAxisList.IndexOf(AxisName);

            // A Y axis per name is created on first use and kept hidden. Scale settings are
            // applied only to a newly created axis; later changes come from ReconfigureChart.
            if (yAxisIndex == -1)
            {
                yAxisIndex = offscreenPane.YAxisList.Add(AxisName);

                ay = offscreenPane.YAxisList[yAxisIndex];
                ay.IsVisible = false;
            }

            if (tp != null && ay != null)
            {
                double vpd = tp.ValuePerVerticalDiv;
                ay.Scale.MajorStep = vpd;
                ay.Scale.MinorStep = vpd / 5;
                ay.Scale.Min = 0;
                ay.Scale.Max = vpd * 10;
            }

            lineItem.YAxisIndex = yAxisIndex;


            // Weird issue where moving cursors around reduces line width.
            // Workaround: Set width > 1
            lineItem.Line.Width = 1.0f;

            if (lineItem.Symbol != null)
            {
                lineItem.Symbol.IsVisible = false;
                lineItem.Symbol.Border.IsVisible = false;
                lineItem.Symbol.Fill.IsVisible = false;
            }

            lineItem.Line.IsOptimizedDraw = false;
            lineItem.Line.SmoothTension = 0f;

            if (forceLowQualityRender)
            {
                lineItem.Line.IsAntiAlias = false;
                lineItem.Line.IsSmooth = false;
            }
            else
            {
                lineItem.Line.IsAntiAlias = true;
                lineItem.Line.IsSmooth = true;
            }

            // New curves go to the front of the list. The phosphor pass relies on this, because
            // the lowest indices hold each source's newest trace.
            offscreenPane.CurveList.Move(offscreenPane.CurveList.Count - 1, -100);

            return lineItem;
        }

        /// <summary>
        /// Renders both the dots underneath and the colored trace on top, and the black
        /// one under that, of the Persistence "bins" to the graphPic
        /// </summary>
        /// <param name="width">width in pixels</param>
        /// <param name="height">height in pixels</param>
        private void RenderGraphImagePersistence(int width, int height)
        {
            int bin;
            int i;
            int cloop;
            int jloop;
            int triggerNum;
            int samplePerScreen = parameters.Display.SamplePerScreen;
            int persistenceTriggerSampleCount = samplePerScreen - parameters.Display.PreTriggerSamples;
            bool didRenderData = false;

            ushort value;
            int last;

            if (width < reservedWidth || height < 1)
            {   // Dimension validity?
                return;
            }

            // Number of data points acquired since the sampling started
            int acquiredDataPointsSinceSamplingStart = plChA.ValueCount;
            int currentIndex;

            if (!acquiringData && lastRenderedIndex > 0)
            {   // Stop rendering when sampling stops
                continueUpdatingGraph = false;
            }
            else
            {
                #region (1) Continute rendering at line following lastRenderedIndex.
                // Outer while loop ensures that one of the samplingDone or the new trigger was received
                // Continue rendering at line following lastRenderedIndex. Don't block UI unless capture context switched, etc
                if (lastRenderedIndex > 0 && lastRenderedIndex < acquiredDataPointsSinceSamplingStart &&
                                lastRenderedX < samplePerScreen) // Keeps from getting stuck if persistence is explored w/o acquiring
                {   // Remainder of window already rendered during last pass - continue adding the rest of the data set.
                    last = Math.Min(lastRenderedIndex + (samplePerScreen - lastRenderedX), acquiredDataPointsSinceSamplingStart);

                    // Starting point to continue rendering
                    i = lastRenderedIndex;
                    cloop = lastRenderedX;  // Starting point

                    for (jloop = i; jloop < last; jloop++)
                    {   // Sorry this isnt as readable as it could be, but speed is important for this part, so no property calls or function calls
                        // Maps a value to one of 128 bins: 64·(v/5)+64, clamped to 0..127. For
                        // example, 0 goes to 64, 2.5 to 96, and -5 to 0; 5 would give 128 and is
                        // clamped to 127.
                        bin = (int)(64 * (plChA[jloop] / 5) + 64);
                        bin = Math.Min(bin, 127);
                        bin = Math.Max(bin, 0);
                        // Hit counts are ushort, so a bin wraps to 0 after 65535 hits.
                        value = (ushort)(xyArray[cloop, bin] + 1);

                        // Get the new value of the point...
                        xyArray[cloop++, bin] = value;

                        // Store the maximum value of the array, which is used to set the color
                        if (value > maxCount) { maxCount = value; }
                    }

                    didRenderData = true;

                    // Set last rendered x and index
                    lastRenderedX = cloop;
                    lastRenderedIndex = last;
                }
                #endregion

                #region (2) Find newest trigger and render to that point
                lock (triggerIndexQueue)
                {   // Add the new trigger to the render queue:
                    while (triggerIndexQueue.Count != 0)
                    {
                        currentIndex = triggerIndexQueue.Peek();

                        if (currentIndex >= acquiredDataPointsSinceSamplingStart - 1)
                            break;

                        triggerIndexQueue.Dequeue();

                        // Persistence keeps only triggers more than a full screen apart, so each
                        // accepted sweep adds fresh samples to the bins.
                        if (currentIndex - lastTriggerIndex > samplePerScreen) // "Space" the animation out
                        {
                            lastTriggerIndex = currentIndex;
                            triggerPointsForRendering.Add(currentIndex);
                        }
                    }
                }
                #endregion

                #region (3) Render from most recent trigger to newest trigger.
                for (triggerNum = 0; triggerNum < triggerPointsForRendering.Count; triggerNum++)
                {
                    currentIndex = triggerPointsForRendering[triggerNum];

                    // If trigger index and plot is too close to beginning, line was started at 0
                    if (currentIndex < parameters.Display.PreTriggerSamples)
                        i = 0;
                    else
                        i = currentIndex - parameters.Display.PreTriggerSamples;

                    // Calculate index at last pixel sample
                    if (Math.Max(acquiredDataPointsSinceSamplingStart - i, samplePerScreen) < persistenceTriggerSampleCount)
                    {   // Render Partial sweep until acquisition stopped
                        last = i + Math.Max(acquiredDataPointsSinceSamplingStart - i, samplePerScreen);
                    }
                    else
                    {
                        last = i + persistenceTriggerSampleCount + parameters.Display.PreTriggerSamples;
                    }
                    last = Math.Min(last, acquiredDataPointsSinceSamplingStart - 1);

                    cloop = 0;
                    for (jloop = i; jloop < last; jloop++)
                    {   // Sorry this isnt as readable as it could be, but speed is important for this part, so no property calls or function calls
                        bin = (int)(64 * (plChA[jloop] / 5) + 64);
                        bin = Math.Min(bin, 127);
                        bin = Math.Max(bin, 0);
                        value = (ushort)(xyArray[cloop, bin] + 1);

                        // Get the new value of the point...
                        xyArray[cloop++, bin] = value;

                        // Store the maximum value of the array, which is used to set the color
                        if (value > maxCount) { maxCount = value; }
                    }
                    didRenderData = true;
                    lastRenderedIndex = last;
                    lastRenderedX = cloop;
                }

                triggerPointsForRendering.Clear();
                #endregion
            }

            // Build the persistence point cloud from the bins
            if (didRenderData)
            {
                PointPairList ppl = new PointPairList();
                for (cloop = 0; cloop < samplePerScreen; cloop++)
                {
                    for (jloop = 0; jloop < PersistenceYSteps; jloop++)
                    {
                        if (xyArray[cloop, jloop] > 0)
                            ppl.Add(cloop, jloop, xyArray[cloop, jloop]);
                    }
                }

                CurveListClearNonPermanent();


                LineItem lineItem = offscreenPane.AddCurve("", ppl, Color.FromArgb(255, 0, 255, 0), SymbolType.Circle);

                lineItem.Line.AssumeAllValuesValid = true;

                lineItem.Symbol = mySymbol;
                lineItem.Line.IsVisible = false;

                // Colour saturates at half the busiest bin's count, so moderately hit bins still
                // show the hot end of the gradient.
                mySymbol.RangeMax = maxCount * 0.5;
            }

            // The persistence image alternates between the two buffers in the same way as the
            // trace view. The buffer not last shown is drawn, then lastUpdatedEven flips so the UI
            // paints it. Nothing is drawn or flipped unless new samples went into the bins.
            if (lastUpdatedEven == false)
            {   // if its currently odd (we're copying the last odd image then adding on top of it, and copying it to the buffer and swap)
                if (didRenderData)
                {
                    offscreenPane.Draw(evenLockGfx.bufferedGfx.Graphics);
                    mySymbol.DestBitmap = null;
                    lastUpdatedEven = true;
                }
            }
            else
            {   // if its currently even (we're copying the last even image then adding on top of it, and copying it to the buffer). then swap
                if (didRenderData)
                {
                    offscreenPane.Draw(oddLockGfx.bufferedGfx.Graphics);
                    mySymbol.DestBitmap = null;
                    lastUpdatedEven = false;
                }
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion

        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;

                if (disposing)
                {
                    // A GraphResize waiting for the render thread to pause is released before the
                    // events are disposed, and later channel changes no longer reach them. The
                    // target Graphics passed to AssignTargetGraphicsObj is disposed here, so this
                    // object owns it.
                    renderThreadPaused.Set();
                    parameters.ChannelA.PropertyChanged -= Channel_PropertyChanged;
                    parameters.ChannelB.PropertyChanged -= Channel_PropertyChanged;
                    if (targetGraphicsObj != null)
                    {
                        targetGraphicsObj.Dispose();
                    }

                    evenLockGfx.Dispose();
                    oddLockGfx.Dispose();
                    renderThreadContinue.Dispose();
                    graphRenderedOffscreen.Dispose();
                    uiGraphUpdated.Dispose();
                    renderWait.Dispose();
                    renderThreadPaused.Dispose();
                }
            }
        }


        public enum RenderResult { Updated, NotUpdated, PhosphorOnly }
        private int renderCount = 0;// Debug only

        private RenderResult RenderGraphImage(int width, int height)
        {
            bool scalingChanged = false, mustRedraw = false;

            if (mustReRender)
            {
                mustRedraw = true;
            }

            int i;
            int cloop;
            int scopeMin = -1;

            int column;

            int samplePerScreen = parameters.Display.SamplePerScreen;                               //Just for readability's sake
            int preTrigger = parameters.Display.PreTriggerSamples;

            int x = 0;
            int last;

            TimedPointArray pointsA = null;//PL for Channel A points
            TimedPointArray pointsB = null;//PL for Channel B points
            List<TimedPointArray> listPostProcPts = new List<TimedPointArray>();
            int liveSourceCount = 0;
            int markerBottomXPos = -1;
            bool samplingStoppedClear = false;
            double yOffsetA = parameters.ChannelA.YOffset, yOffsetB = parameters.ChannelB.YOffset;

            // The count of live sources (enabled channels plus all post processors) sets how many
            // of the newest curves are always kept.
            if (parameters.ChannelA.Enabled) liveSourceCount++;
            if (parameters.ChannelB.Enabled) liveSourceCount++;
            liveSourceCount += parameters.PostProcessors.Count;

            int lastTrigger;
            // The trigger index is captured at the start of the frame, so the comparison later
            // detects triggers accepted during this frame.
            lastTrigger = lastTriggerIndex;         //New variable so this doesn't get messed up if graphAcquisitionStoped() executes during this method

            if (width < reservedWidth || height < 1)
            {   // Dimension validity?
                return RenderResult.NotUpdated;
            }

            // Get pointer to circular array with the most data
            CircularArray<double> plArray;
            int valuesInBuffer;
            // Triggers and indices are taken from whichever channel has more samples.
            if (plChA.ValueCount >= plChB.ValueCount)
            {
                valuesInBuffer = plChA.ValueCount;
                plArray = plChA;
            }
            else
            {
                valuesInBuffer = plChB.ValueCount;
                plArray = plChB;
            }

            #region (1) Add next data to prepare screen for trigger
            if (acquiringData)
            {
                if (parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Digital && plArray.LastValueIndex != previousRenderIndex)
                {
                    previousRenderIndex = plArray.LastValueIndex;
                }

                #region If single shot, use set the index

                bool singleShot = false;
                int singleShotIndex = singleShotTriggerIndex;

                if (singleShotIndex >= 0)
                {
                    // This is the "Now" button - it should be triggered on next sweep
                    singleShot = true;

                    // Set index so it bypasses the section below:
                    lastTriggerIndex = singleShotIndex;
                    triggerPointsForRendering.Add(singleShotIndex);
                }
                #endregion
                else if (parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Timebase)
                {
                    while (acquiringData && !graphThreadStopping)
                    {
                        if (triggerIndexQueue.Count != 0)
                        {   // Trigger Reeived
                            bool triggerReceived = false;
                            lock (triggerIndexQueue)
                            {
                                while (triggerIndexQueue.Count != 0)
                                {
                                    i = triggerIndexQueue.Dequeue();
                                    // A trigger is kept only when it lies at least one
                                    // post-trigger span after the previous kept trigger, or when
                                    // none has been kept yet. For example, with 1000 samples per
                                    // screen and 200 pre-trigger samples, triggers closer than 800
                                    // samples apart are dropped, so sweeps do not overlap.
                                    if (lastTriggerIndex == 0 || plArray.ValuesBetweenIndices(lastTriggerIndex, i) >= samplePerScreen - preTrigger)
                                    {   // Only add triggers that are spaced by at least the number of samples in a sweep* if in Phosphor mode
                                        lastTriggerIndex = i;
                                        triggerPointsForRendering.Add(i);
                                        triggerReceived = true;
                                    }
                                }
                            }
                            if (triggerReceived || parameters.Sampling.SampleTimebase > SamplingParams.TimebaseValues.milliSec1)
                            {   // Exit early is faster than one ms because some timebase relies on Yield()
                                break;
                            }
                            else
                            {   // Happens at fast timebases (does line right after trigger cross... and it starts to chug...)
                                Thread.Sleep(0);    // This basically delays until more values come in.
                            }

                        }
                        else
                        {   // No trigger. Probably need to set up for digital trigger
                            if (parameters.Trigger.TriggerSrc == Trigger.TriggerSource.DigitalTrigger)
                            {
                                break;

                            }
                            else
                            {
                                // Are we triggering at 100us or faster?
                                if (parameters.Sampling.SampleTimebase > SamplingParams.TimebaseValues.milliSec1)
                                {   // Block on while loop
                                    // At fast timebases, once any trigger has been seen, a pass
                                    // without a new trigger returns immediately instead of
                                    // spinning.
                                    if (lastTriggerIndex != 0 || triggerPointsForRendering.Count != 0)
                                    {   // Don't continue on if we don't have a trigger, we are over-scanning, and we re-rendered once
                                        break;
                                    }

                                    // We didn't get a trigger, but fast timebase set.  This will cause an infinite loop.
                                    // Workaround:  Create a false trigger, allow it to get rendered, then the next iteration
                                    // will cause a break from the above code when were no longer idling...
                                    triggerPointsForRendering.Add(0);

                                    mustRedraw = true;
                                    break;
                                }
                                else if (singleShotTriggerIndex > -1)
                                {
                                    // For some reason without this, the program will freeze b/c the thread doesn't cede its runtime
                                    // There is probably a better way to do this...
                                    break;
                                }
                                else
                                {   // Not sure
                                    Thread.Sleep(0);
                                }
                            }
                        }
                    }
                }
                else
                {
                    lock (triggerIndexQueue)
                    {   // Add the new trigger to the render queue:
                        while (triggerIndexQueue.Count != 0)
                        {
                            i = triggerIndexQueue.Dequeue();
                            // Same spacing rule as the timebase path: a new trigger must be at
                            // least samplePerScreen - preTrigger samples after the last kept one,
                            // unless none has been kept.
                            if (plArray.ValuesBetweenIndices(lastTriggerIndex, i) >= samplePerScreen - preTrigger || lastTriggerIndex == 0)
                            {
                                lastTriggerIndex = i;
                                triggerPointsForRendering.Add(i);
                            }
                        }
                    }
                }


                // If we have no triggers but we have a heck of a lot of data (scanning above 10Hz, or whatever, not sure)
                if (triggerPointsForRendering.Count == 0)
                {
                    // With no trigger this pass, a redraw is still forced if the buffer about to
                    // be drawn has never been drawn. Otherwise the UI would show an empty or stale
                    // buffer after a resize or reallocation.
                    if (!lastUpdatedEven)
                    {   // Need to render a frame if we don't have one, b/c this means we fired the -trigger... event with no trigger
                        if (!evenLockGfx.haveDrawn) mustRedraw = true;
                    }
                    else
                    {
                        if (!oddLockGfx.haveDrawn) mustRedraw = true;
                    }
                }

                if (triggerPointsForRendering.Count > 0)
                {
                    //Use the trigger that was used to re-render the graph (most recent)
                    //The most recent (latest to be acquired) might not always be rendered with very fast
                    //acquisitions of noisy data. In the case it gets skipped, it is still rendered in the next image

                    // If / else is for preventing the graph sitting at the same spot for 2 cycles when scanning fast, its smoother... (?)
                    if (singleShot && singleShotIndex == triggerPointsForRendering[triggerPointsForRendering.Count - 1])
                    {   // Single shot: render from the requested index
                        i = singleShotIndex;
                    }
                    else if (plArray.ValuesBetweenIndices(lastTrigger, lastTriggerIndex) > 1 && triggerPointsForRendering.Count > 1)
                    {   // If lastTriggerIndex is >1 index from last, use 2nd newest trigger
                        i = triggerPointsForRendering[triggerPointsForRendering.Count - 2];
                    }
                    else
                    {   // Use the most recent trigger (last in the vector)
                        i = triggerPointsForRendering[triggerPointsForRendering.Count - 1];
                    }

                    // Discard all but the 2 newest trigger points:
                    if (triggerPointsForRendering.Count > 2)
                        triggerPointsForRendering.RemoveRange(0, triggerPointsForRendering.Count - 2);

                    // Get minimum x index, or 0 if trigger in first pre-trigger range
                    if (i < preTrigger && !plArray.HasWrapped)
                    {
                        x = 0;
                    }
                    else
                    {
                        x = plArray.AdjustIndex(i, -preTrigger);
                    }

                    //Things to set to the left x index point (x)
                    scopeMin = x;           //Left index of the newest sweep, used to keep it at full brightness

                    // scrollPoint and lastRenderMin follow the newest sweep during acquisition.
                    // PaintGraphImageToUI compares them with the per-buffer copies to detect a
                    // stale frame.
                    scrollPoint = x;        //This one is used in the OnScopePainted for updating horizontal scroll bar which works back in reverse (sets lastRenderMin = x)
                    lastRenderMin = x;

                    // *****************************************
                    // Decide how many points to write:

                    // MaxIndex is the total number of values from buffer index x
                    // to the end of the array... 
                    int maxIndex = plArray.ValuesSinceIndex(x);
                    int drawPoints = Math.Max(maxIndex, samplePerScreen); // Approx # of pts to draw

                    // Determine what point we should end on if the trigger isn't getting resolved:
                    if (drawPoints < samplePerScreen - preTrigger - 1)
                    {   // Default is to stopDrawing when you get to end of values, but You have to stop drawing based on sample count if trigger doesn't happen before you get to end of values
                        last = x + drawPoints;
                    }
                    else
                    {
                        // This ends the sweep samplePerScreen - 1 samples after x, so with the
                        // inclusive loops below it yields at most samplePerScreen points. The
                        // Math.Min that follows trims it to the data actually present.
                        last = x + samplePerScreen - preTrigger - 1 + preTrigger;
                    }

                    last = Math.Min(last, x + plArray.ValuesSinceIndex(x)); //  Make sure the last point is valid

                    markerBottomXPos = 0;
                    // Correct for the case when the trigger is too close to the beginning and we're drawing the incoming data:
                    if (i < preTrigger && !plArray.HasWrapped)
                        markerBottomXPos = preTrigger - i;

                    // ****** Channel A data *******
                    if (parameters.ChannelA.Enabled)
                    {
                        column = markerBottomXPos;
                        pointsA = lineCollection.GetTimedPointArray(samplePerScreen, x, VdasChannel.ChannelA);
                        // The loop is inclusive of last, so it adds last - x + 1 points, starting
                        // at column markerBottomXPos.
                        for (cloop = x; cloop <= last; cloop++)
                        {
                            pointsA.Add(column++, plChA[cloop], yOffsetA);
                        }
                        lastYOffsetA = yOffsetA;

                        // Max index changed:
                        if (last != lastMaxIndexA)
                        {
                            mustRedraw = true;
                            lastMaxIndexA = last;
                        }
                    }


                    // ******* Channel B Data ********
                    if (parameters.ChannelB.Enabled)
                    {
                        column = markerBottomXPos;
                        pointsB = lineCollection.GetTimedPointArray(samplePerScreen, x, VdasChannel.ChannelB);
                        for (cloop = x; cloop <= last; cloop++)
                        {
                            pointsB.Add(column++, plChB[cloop], yOffsetB);
                        }
                        lastYOffsetB = yOffsetB;

                        // Max index changed:
                        if (last != lastMaxIndexB)
                        {
                            mustRedraw = true;
                            lastMaxIndexB = last;
                        }
                    }


                    // Post processor data
                    lock (parameters.PostProcessors.SyncObj)
                    {
                        for (cloop = 0; cloop < parameters.PostProcessors.Count; cloop++)
                        {
                            PostProcessParams pp = parameters.PostProcessors[cloop];

                            if (pp.Enabled && pp.ValuePerVerticalDiv != 0)
                            {
                                TimedPointArray pts = lineCollection.GetTimedPointArray(samplePerScreen, x, pp);
                                pts.startIndex = x;
                                pts.startXIndex = markerBottomXPos;


                                int outputArrayOffsetX = x + pp.OutputArray.ValuesSinceIndex(x);

                                // A post-processor output may lag behind the raw channels. Its
                                // trace ends at whichever comes first: the end of its own output
                                // or the channel sweep end.
                                if (outputArrayOffsetX < last)
                                    pts.endIndex = outputArrayOffsetX;
                                else
                                    pts.endIndex = last;

                                // A trace that would span a full screen or more is rejected. The
                                // exception aborts the whole frame, and the render loop retries on
                                // its next pass.
                                if (last - x >= samplePerScreen)
                                    throw new Exception("range of values invalid");

                                listPostProcPts.Add(pts);
                            }
                        }
                    }
                }// If fresh trigger
            } // If acquiring Data
            else
            {   // Capture thread is idleing - just display the last set:
                // When stopped, the view optionally jumps to the newest kept trigger that still
                // leaves a full screen of data behind it. The test is trigger <= valuesInBuffer -
                // (samplePerScreen - 1). For example, with 5000 values and 1000 per screen, the
                // trigger must be at or before 4001.
                if (parameters.DisplayLastCompleteCycleWhenStopped && triggerPointsForRendering.Count > 0)
                {   // Start on left edge of last full rendered cycle from previous acquisition
                    for (cloop = triggerPointsForRendering.Count - 1; cloop >= 0; cloop--)
                    {
                        if (triggerPointsForRendering[cloop] <= valuesInBuffer - (samplePerScreen - 1))
                        {
                            scrollPoint = triggerPointsForRendering[cloop];
                            break;
                        }
                    }
                }

                int candidateMin = scrollPoint;
                if (singleShotTriggerIndex < 0)
                {   // If render scrolled back... If singleShotTriggerIndex valid, the render begin is already set.
                    if (plArray.HasWrapped)
                    {   // Needs correct... Not sure if this is useful...? affects speed?
                        // For a wrapped buffer, scrollPoint is taken relative to the oldest sample
                        // at NextValueIndex and converted to a raw buffer index.
                        candidateMin = plArray.AdjustIndex(plArray.NextValueIndex, candidateMin);
                    }
                    else if (scrollPoint > 0 && scrollPoint >= plArray.NextValueIndex)
                    {   // We're past the end of the array when sampling is stopped...
                        scrollPoint = 0;
                        candidateMin = 0;
                    }
                }

                x = candidateMin;

                // The stopped view is rebuilt only when the origin moved or a re-render was
                // requested. Otherwise the existing curves are reused, which keeps idle frames
                // cheap.
                if (candidateMin != lastRenderMin || mustReRender)
                {   //Start with beginning as candidateMin for drawing, unless we're panning...
                    samplingStoppedClear = true;

                    CurveListClearNonPermanent();

                    List<TraceParams> renderableTraces = new List<TraceParams>();


                    // lastRenderMin should equal candidateMin
                    lastRenderMin = x;

                    // Points to draw
                    last = Math.Min(x + samplePerScreen - 1, x + plArray.ValuesSinceIndex(x));


                    // If this is not a sample render:
                    // All these parts should look at channel params for configuration
                    if (parameters.ChannelA.Enabled &&          // Channel enabled
                        plChA.ValuesSinceIndex(x) >= last - x &&  // Data for Channel A exists
                        last - x > 0)
                    {
                        column = 0;
                        pointsA = lineCollection.GetTimedPointArray(samplePerScreen, x, VdasChannel.ChannelA);
                        for (cloop = x; cloop <= last; cloop++)
                        {
                            pointsA.Add(column++, plChA[cloop], yOffsetA);
                        }
                        mustRedraw = true;
                        lastYOffsetA = yOffsetA;

                        // Save the channel A trace so we can do the best fit curve later:
                        if (parameters.ChannelA.FitType != TraceParams.FitTypes.None)
                        {
                            renderableTraces.Add(parameters.ChannelA);
                        }
                    }
                    if (parameters.ChannelB.Enabled &&
                        plChB.ValuesSinceIndex(x) >= last - x &&
                        last - x > 0)
                    {
                        column = 0;
                        pointsB = lineCollection.GetTimedPointArray(samplePerScreen, x, VdasChannel.ChannelB);
                        for (cloop = x; cloop <= last; cloop++)
                        {
                            pointsB.Add(column++, plChB[cloop], yOffsetB);
                        }
                        mustRedraw = true;
                        lastYOffsetB = yOffsetB;

                        // Save the channel B trace so we can do the best fit curve later:
                        if (parameters.ChannelB.FitType != TraceParams.FitTypes.None)
                        {
                            renderableTraces.Add(parameters.ChannelB);
                        }
                    }

                    // Post processor data
                    lock (parameters.PostProcessors.SyncObj)
                    {
                        for (cloop = 0; cloop < parameters.PostProcessors.Count; cloop++)
                        {
                            PostProcessParams pp = parameters.PostProcessors[cloop];

                            if (pp.Enabled && pp.ValuePerVerticalDiv != 0 &&
                                pp.OutputArray.ValuesSinceIndex(x) >= 0 &&
                                last - x > 0)
                            {
                                TimedPointArray pts = lineCollection.GetTimedPointArray(samplePerScreen, x, pp);
                                pts.startIndex = x;
                                pts.startXIndex = 0;

                                // The end of the output is moved to an index not before x, so the
                                // Math.Min below compares positions in the same direction around
                                // the circular buffer.
                                int outputArrayOffsetX = pp.OutputArray.EnsureGreaterIndex(pp.OutputArray.LastValueIndex, x);


                                pts.endIndex = Math.Min(last, outputArrayOffsetX);



                                if (last - x >= samplePerScreen)
                                    throw new Exception("Invalid range of values");

                                listPostProcPts.Add(pts);
                            }

                            if (pp.Enabled && pp.FitType != TraceParams.FitTypes.None)
                            {
                                renderableTraces.Add(pp);
                            }
                        }
                    }


                    double samplingInterval = parameters.Sampling.SampleInterval;

                    // Do the curve fitting here using linear algebra, and the TraceParams object
                    foreach (TraceParams tp in renderableTraces)
                    {
                        int curveLines = tp.GetFittedCurveLineCount();
                        TimedPointArray[] points = new TimedPointArray[curveLines];

                        // Create new TimedPointArray based on render's current curve fitting config settings:
                        for (int linenum = 0; linenum < curveLines; linenum++)
                        {
                            TimedPointArray subcurvePtarray = lineCollection.GetTimedPointArray(samplePerScreen, x);
                            subcurvePtarray.CurveFitData = true;    // Create a sub-line for each portion of the curve (if the fit requires multiple lines - exponential does)
                            points[linenum] = subcurvePtarray;
                        }

                        // The fit is evaluated in time from the start of acquisition, so its x
                        // origin is the unwrapped sample count times the sampling interval. For
                        // example, an interval of 0.001 s and an origin of 500 give 0.5 s at the
                        // left edge.
                        int counter = scrollPoint;
                        if (plArray.HasWrapped)
                        {   // Unwrap... may not be correct
                            counter = plArray.AdjustIndex(plArray.NextValueIndex, counter);
                        }

                        double xValue = samplingInterval * counter;
                        double YoffsetHere = tp.YOffset;
                        // One fitted y per screen column is produced for each sub-line.
                        // GetFitCurveValue must return at least curveLines values.
                        for (cloop = 0; cloop < samplePerScreen; cloop++)
                        {
                            double[] curveYAxisSet = tp.GetFitCurveValue(xValue);

                            for (int linenum = 0; linenum < curveLines; linenum++)
                            {
                                points[linenum].Add(cloop, curveYAxisSet[linenum], YoffsetHere);
                            }
                            xValue += samplingInterval;
                        }

                        // Get right vertical Scale name:
                        string verticalAxisName;
                        // A channel's fit is drawn on the "A" axis if it is linked to channel 1,
                        // and on "B" otherwise. Post processors use their own axis, keyed by
                        // UniqueStr.
                        if (tp is Channel)
                        {
                            if ((tp as Channel).LinkedToCh1)
                                verticalAxisName = "A";
                            else
                                verticalAxisName = "B";
                        }
                        else
                        {
                            verticalAxisName = tp.UniqueStr;
                        }

                        // Create render object and add it to the graph:
                        for (int linenum = 0; linenum < curveLines; linenum++)
                        {
                            AddCurve(points[linenum], tp.FittedCurveColor(linenum), verticalAxisName, tp).IsBestFitTrace = true;
                        }
                    } // foreach loop to add curve fitted data

                }
                else
                {   // Nothing to rebuild - just find the existing channel traces
                    // Nothing was rebuilt, but the cursor readouts need the current channel
                    // traces. They are recovered from the curve list by channel tag.
                    if (mouseX >= 0)
                    {   // MouseIndex is good for vCursors - they work in idle mode :)
                        bool bothFoundA = false;
                        bool bothFoundB = false;
                        for (i = 0; i < offscreenPane.CurveList.Count; i++)
                        {
                            TimedPointArray ppl = offscreenPane.CurveList[i].Points as TimedPointArray;

                            if (ppl.Channel == VdasChannel.ChannelA)
                            {
                                pointsA = ppl;
                                bothFoundA = true;
                            }
                            else if (ppl.Channel == VdasChannel.ChannelB)
                            {
                                pointsB = ppl;
                                bothFoundB = true;
                            }

                            if (bothFoundA && bothFoundB)
                                break;
                        }
                    }
                }
            }
            #endregion


            DateTime now2 = DateTime.UtcNow;

            // Remove all of the dead trace curves:
            for (i = offscreenPane.CurveList.Count - 1; i >= 0; i--)
            {
                LineItem l = offscreenPane.CurveList[i] as LineItem;
                if (l != null && l.IsDead)
                {
                    offscreenPane.CurveList.RemoveAt(i);
                    mustRedraw = true;
                }
            }

            double pAMinAccum = double.MaxValue;
            double pAMaxAccum = double.MinValue;
            double pBMinAccum = double.MaxValue;
            double pBMaxAccum = double.MinValue;
            double refMinAccum = 0;
            double refMaxAccum = 0;


            #region (2) Post Processing
            lock (parameters.ReferenceTraces.SyncObj)
            {
                foreach (ReferenceTraceParams refTrace in parameters.ReferenceTraces)
                {
                    if (refTrace != null && !refTrace.Removed)
                    {
                        lock (refTrace.LockObj)
                        {
                            // A reference trace gets its point arrays and permanent curve lazily,
                            // on the first frame that sees it. Permanent curves survive
                            // CurveListClearNonPermanent.
                            if (refTrace.PtArray == null)
                            {   // Need to create the reference trace:
                                refTrace.PtArray = new TimedPointArray(samplePerScreen, x, VdasChannel.None);
                                refTrace.PtArraySrc = new TimedPointArray(samplePerScreen, x, VdasChannel.None);
                                refTrace.ReferenceCurve = AddCurve(refTrace.PtArray, refTrace.Color, refTrace.UniqueStr, refTrace);
                                refTrace.ReferenceCurve.Permanent = true;
                                mustRedraw = true;
                            }
                            else if (refTrace.ReferenceCurve.Color != refTrace.Color) // This will trigger additional unnecessary buffer updates
                            {
                                refTrace.ReferenceCurve.Color = refTrace.Color;
                            }

                            refTrace.ReferenceCurve.IsVisible = refTrace.Enabled;   // Handles the redraw if visibility changes

                            // A changed offset invalidates every stored point. The display array
                            // is emptied and refilled from the unshifted source copy below with
                            // the new offset.
                            if (refTrace.YOffset != refTrace.LastYOffset)
                            {
                                refTrace.PtArray.Clear();
                                refTrace.ResetMinMax();
                                refTrace.PtArray.Reset(); // Mark as uninitialized if yoffset changes
                            }

                            // The source copy is filled with offset 0 and grows over frames until
                            // it holds a full screen. The display copy adds the offset to it.
                            if (refTrace.PtArraySrc.Count < samplePerScreen)
                            {
                                PopulatePtArray(refTrace.PtArraySrc, refTrace.ParentDataArray, 0, ref refMinAccum, ref refMaxAccum);
                            }

                            if (refTrace.Enabled && refTrace.PtArray.Count < refTrace.PtArraySrc.Count)
                            {
                                refTrace.LastYOffset = refTrace.YOffset;
                                pAMinAccum = refTrace.MinY;
                                pAMaxAccum = refTrace.MaxY;
                                PopulatePtArray(refTrace.PtArray, refTrace.PtArraySrc, refTrace.YOffset, ref pAMinAccum, ref pAMaxAccum, !acquiringData);
                                mustRedraw = true;
                                refTrace.UpdateMinMax(pAMinAccum, pAMaxAccum);
                            }
                        }
                    }
                    else if (refTrace != null && refTrace.ReferenceCurve != null)// To hide old references that were removed
                    {
                        refTrace.ReferenceCurve.IsVisible = false;
                    }

                    // The accumulators are reset per reference, so one reference's range never
                    // feeds the next, or the channel A range computed later.
                    pAMinAccum = double.MaxValue;
                    pAMaxAccum = double.MinValue;
                }
            }



            // Channel ranges are updated from partial traces only when stopped, or when timebase
            // triggering runs slower than 1 ms. Otherwise only complete screens update them.
            bool updateMinMaxHere = !acquiringData ||
                                    acquiringData && parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Timebase &&
                                                        parameters.Sampling.SampleTimebase > SamplingParams.TimebaseValues.milliSec1;
            #endregion


            #region (3) Phosphor trail Mode - Item 1 - Drop older traces into new positions & Update min-max

            if (displayMode == DisplayMode.Phosphor)
            {
                double fade;

                for (i = offscreenPane.CurveList.Count - 1; i >= 0; i--)
                {
                    LineItem lineItem = offscreenPane.CurveList[i] as LineItem;

                    if (!lineItem.Permanent && !(lineItem.Points as TimedPointArray).CurveFitData)
                    {
                        TimedPointArray ppaItem = lineItem.Points as TimedPointArray;
                        if (ppaItem != null)
                        {
                            // A disabled post processor's old traces get zero brightness and so
                            // are removed below at once.
                            if (ppaItem.PostProcessor != null && ppaItem.PostProcessor.Enabled == false)
                            {
                                fade = 0;

                            }
                            // Start -1 rendering, on last trace
                            else if (ppaItem.MinIndex == scopeMin)
                            {
                                fade = 0;
                            }
                            else
                            {
                                DateTime tm = ppaItem.WhenCreated;

                                if (parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Timebase && parameters.Sampling.SampleTimebase > SamplingParams.TimebaseValues.milliSec1 + 2)
                                {   // Can't keep up w/ faster scanning of pnts ...  (scope is already fading in this case...)
                                    TimeSpan t = now2 - tm;
                                    // Slow-timebase fade is on a 2 s scale. Brightness
                                    // exp(-5·t/2000) drops below 0.05 after about 1.2 s, when the
                                    // trace is removed.
                                    fade = t.TotalMilliseconds / 2000;
                                }
                                else
                                {   // -25 = ~1 fps, -8.5 = 5 fps, -5 = 10 fps
                                    TimeSpan t = now2 - tm;
                                    // Normal fade: brightness exp(-5·(t+35)/1000). For example, at
                                    // t = 565 ms it is exp(-3), about 0.0498, just under the 0.05
                                    // removal limit. A trace therefore lives a little over half a
                                    // second.
                                    fade = (t.TotalMilliseconds + 35) / 1000; // shorter trace to increase performance ex. 250ms trace
                                }
                                fade = Math.Exp(-5 * fade); // 5 controls the trace fading rate
                            }
                        }
                        else
                        {
                            fade = 0;
                        }

                        if (fade < 0.05) //fade determines the remaining brightness of the trace
                        {   // This trace won't live much longer, so remove it
                            // Curves are added at the front of the list, so indices below
                            // liveSourceCount hold the newest trace of each channel and
                            // post processor. While stopped those are kept however old they are,
                            // so the screen is not left empty.
                            if (i >= liveSourceCount || (i < liveSourceCount && acquiringData))
                            {   // For all curves with index < liveSourceCount, don't plot old curves if we have no data curves, and aren't acquiring
                                offscreenPane.CurveList.RemoveAt(i);
                                scalingChanged = true;
                                ppaItem.Release();
                            }
                        }
                        else
                        {
                            //In here, we render the newly acquired curve.
                            if (i >= liveSourceCount || (i < liveSourceCount && acquiringData))
                            {   // not a post processor curve or a post processor and therefore require 2 channes active... (...?)
                                // Update occurs if new entries are added above in this routine and the re-render happens while the render thread is idle
                                // The point here is to captire fading
                                Color color = lineItem.OriginalColor;

                                // Linear blend toward the chart background. For example, at
                                // brightness 0.5 a red component of 255 over a background of 73
                                // becomes 164.
                                offscreenPane.CurveList[i].Color = Color.FromArgb(255,
                                    (int)(fade * color.R + (1.0 - fade) * offscreenPane.Chart.Fill.Color.R),
                                    (int)(fade * color.G + (1.0 - fade) * offscreenPane.Chart.Fill.Color.G),
                                    (int)(fade * color.B + (1.0 - fade) * offscreenPane.Chart.Fill.Color.B));
                                scalingChanged = true;

                                lineItem.IsPersistanceTrace = true;
                                lineItem.Line.IsOptimizedDraw = false;

                                // Might need to add in acquiring data here to the IsSmooth option to speed it up a bit...
                                lineItem.Line.IsSmooth = !forceLowQualityRender && (parameters.Sampling.SampleTrigger != SamplingParams.SampleEvent.Timebase ||
                                    parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Timebase && parameters.Sampling.SampleTimebase >= SamplingParams.TimebaseValues.milliSec1);

                                lineItem.Line.IsAntiAlias = lineItem.Line.IsSmooth;
                            }

                            // Continue building traces as data comes in?
                            if (ppaItem.Count > 0 && ppaItem.Count < samplePerScreen)
                            {
                                mustRedraw = true;

                                if (ppaItem.PostProcessor == null)
                                {

                                    if (ppaItem.Channel == VdasChannel.ChannelA) // populate only if we have a ch A
                                    {
                                        PopulatePtArray(ppaItem, plChA, yOffsetA, ref pAMinAccum, ref pAMaxAccum);
                                        lastYOffsetA = yOffsetA;
                                    }
                                    else
                                    {
                                        PopulatePtArray(ppaItem, plChB, yOffsetB, ref pBMinAccum, ref pBMaxAccum);
                                        lastYOffsetB = yOffsetB;
                                    }
                                }
                                else
                                {
                                    // *** Post Processor search here ***
                                    ppaItem.PostProcessor.PopulateTarget(ppaItem, false);
                                }
                            }
                            else if (ppaItem.PostProcessor == null)
                            {
                                if (ppaItem.Channel == VdasChannel.ChannelA)
                                {
                                    pAMinAccum = Math.Min(pAMinAccum, ppaItem.MinY);
                                    pAMaxAccum = Math.Max(pAMaxAccum, ppaItem.MaxY);
                                }
                                else
                                {
                                    pBMinAccum = Math.Min(pBMinAccum, ppaItem.MinY);
                                    pBMaxAccum = Math.Max(pBMaxAccum, ppaItem.MaxY);
                                }
                            }
                        }
                    }
                }
            } // End of phosphor mode only
            else if (acquiringData)
            {   // Clear Permanents...
                CurveListClearNonPermanent();
            }
            #endregion

            #region (4) Draw/Move VCursor(s) & Hcursor(s) if necessary
            // The cursor positions are compared with the last drawn ones, so a move forces a
            // redraw.
            if (verticalCursorPosA != lastVerticalCursorPosA)
            {
                mustRedraw = true;
                lastVerticalCursorPosA = verticalCursorPosA;
            }

            if (verticalCursorPosB != lastVerticalCursorPosB)
            {
                mustRedraw = true;
                lastVerticalCursorPosB = verticalCursorPosB;
            }

            // int.MaxValue and float.MaxValue mark a cursor as hidden, as set through
            // AssignVerticalCursorPositions and AssignLeftCursorPositions.
            if (verticalCursorPosA == int.MaxValue)
            {
                vertCusorLineA.IsVisible = false;
            }
            else
            {
                vertCusorLineA.IsVisible = true;
                // The vertical line is anchored at the X sample position and spans the full Y
                // scale.
                vertCusorLineA.Location = new Location(verticalCursorPosA, offscreenPane.YAxis.Scale.Min, 0,
                                                offscreenPane.YAxis.Scale.Max - offscreenPane.YAxis.Scale.Min,
                                                CoordType.AxisXYScale,
                                                AlignH.Center, AlignV.Center);
            }

            if (verticalCursorPosB == int.MaxValue)
            {
                vertCusorLineB.IsVisible = false;
            }
            else
            {
                vertCusorLineB.IsVisible = true;
                vertCusorLineB.Location = new Location(verticalCursorPosB, offscreenPane.YAxis.Scale.Min, 0,
                                                offscreenPane.YAxis.Scale.Max - offscreenPane.YAxis.Scale.Min,
                                                CoordType.AxisXYScale,
                                                AlignH.Center, AlignV.Center);
            }

            if (leftCursorPosA == float.MaxValue)
            {
                lefCursorLineA.IsVisible = false;
            }
            else
            {
                lefCursorLineA.IsVisible = true;
                // The left-cursor position is a fraction measured from the top. It is converted to
                // a Y scale value: 0.25 on a 0 to 10 scale gives 7.5.
                lefCursorLineA.Location = new Location(offscreenPane.XAxis.Scale.Min, (1 - leftCursorPosA) * (
                                                                offscreenPane.YAxis.Scale.Max - offscreenPane.YAxis.Scale.Min),
                                                offscreenPane.XAxis.Scale.Max - offscreenPane.XAxis.Scale.Min, 0,
                                                CoordType.AxisXYScale,
                                                AlignH.Center, AlignV.Center);
            }

            if (leftCursorPosB == float.MaxValue)
            {
                lefCursorLineB.IsVisible = false;
            }
            else
            {
                lefCursorLineB.IsVisible = true;
                lefCursorLineB.Location = new Location(offscreenPane.XAxis.Scale.Min, (1 - leftCursorPosB) * (
                                                                offscreenPane.YAxis.Scale.Max - offscreenPane.YAxis.Scale.Min),
                                                offscreenPane.XAxis.Scale.Max - offscreenPane.XAxis.Scale.Min, 0,
                                                CoordType.AxisXYScale,
                                                AlignH.Center, AlignV.Center);
            }


            int currentMouseX = mouseX;
            if (currentMouseX != lastMouseX)
            {
                mustRedraw = true;
                lastMouseX = currentMouseX;

                // Set the line through the line and its location: (Only to Nonpersistance, to avoid altering GraphObj mixed into GraphObjList)
                PointF sPt = new PointF(currentMouseX, 0);
                double mouseColumn, junk;

                // The mouse pixel is converted to a sample column, and the cursor is hidden
                // outside [-0.5, samplePerScreen - 0.5). That range is exactly the columns that
                // round to a valid index.
                offscreenPane.ReverseTransform(sPt, out mouseColumn, out junk);

                if (currentMouseX == -1 || double.IsNaN(mouseColumn) || double.IsNaN(junk) || mouseColumn < -0.5 || mouseColumn >= samplePerScreen - 1 + 0.5f)
                {
                    mousePosLine.IsVisible = false;
                    RemoveVDASIntersectionLines();
                    cursorX = float.MaxValue;
                    parameters.MouseOutside();
                    mouseIndexX = -1;

                    parameters.ChannelA.CursorY = float.MaxValue;
                    parameters.ChannelB.CursorY = float.MaxValue;
                }
                else
                {
                    // Convert.ToInt32 rounds to the nearest column, with halves going to the even
                    // neighbour. So 2.5 maps to 2 and 3.5 to 4.
                    mouseIndexX = Convert.ToInt32(mouseColumn);
                    cursorX = (float)mouseColumn;

                    mousePosLine.Location = new Location(mouseIndexX, offscreenPane.YAxis.Scale.Min, 0,
                                                offscreenPane.YAxis.Scale.Max - offscreenPane.YAxis.Scale.Min, CoordType.AxisXYScale, AlignH.Center, AlignV.Center);

                    mousePosLine.IsVisible = (mouseColumn > -0.5);

                    if (mousePosLine.IsVisible == false)
                    {   // Need to clear measurements...
                        mousePosLine.IsVisible = false;
                        RemoveVDASIntersectionLines();
                        cursorX = float.MaxValue;
                        parameters.MouseOutside();
                        mouseIndexX = -1;

                        parameters.ChannelA.CursorY = float.MaxValue;
                        parameters.ChannelB.CursorY = float.MaxValue;
                    }

                    mousePosLine.ZOrder = ZOrder.G_BehindAxis;
                }
            }

            // Add the freshly built traces to the graph and update the trace cursor values
            if (acquiringData || samplingStoppedClear)
            {
                if (pointsA != null && pointsA.Count > 0)
                {
                    AddCurve(pointsA, parameters.ChannelA.Color, "A", parameters.ChannelA);
                }
                if (pointsB != null && pointsB.Count > 0)
                {
                    AddCurve(pointsB, parameters.ChannelB.Color, "B", parameters.ChannelB);
                }

                // Post-processor traces are filled now, with their final range, and added in
                // reverse list order. Each one is removed from listPostProcPts once added, so step
                // 8 releases only traces that were never added to the pane.
                for (cloop = listPostProcPts.Count - 1; cloop >= 0; cloop--)
                {
                    TimedPointArray pts = listPostProcPts[cloop];
                    TraceParams pp = pts.PostProcessor;
                    pts.PostProcessor.PopulateTarget(pts, updateMinMaxHere);
                    AddCurve(pts, pp.Color, pp.UniqueStr, pp);

                    // The cursor reading is taken relative to the trace's first X. A trace that
                    // starts to the right of the mouse or ends to its left reports no value.
                    int cursorOffset = mouseIndexX - (int)pts[0].X;
                    if (cursorOffset >= 0 && cursorOffset < pts.Count)
                    {
                        pp.CursorY = (float)(pts[cursorOffset].Y - pp.YOffset);
                    }
                    else
                    {
                        pp.CursorY = float.MaxValue;
                    }
                    listPostProcPts.RemoveAt(cloop);
                }

                lock (parameters.ReferenceTraces.SyncObj)
                {
                    foreach (ReferenceTraceParams refTrace in parameters.ReferenceTraces)
                    {
                        if (!refTrace.Removed)
                        {
                            // Reference arrays start at column 0, so column n reads element n.
                            // Columns past the data give no value.
                            if (mouseIndexX >= 0 && mouseIndexX < refTrace.PtArray.Count)
                            {
                                refTrace.CursorY = (float)(refTrace.PtArray[mouseIndexX].Y - refTrace.YOffset);
                            }
                            else
                            {
                                refTrace.CursorY = float.MaxValue;
                            }
                        }
                    }
                }
            }

            if (pointsA != null && (updateMinMaxHere || pointsA.Count == samplePerScreen))
            {
                pAMinAccum = Math.Min(pointsA.MinY, pAMinAccum);
                pAMaxAccum = Math.Max(pointsA.MaxY, pAMaxAccum);
            }

            if (pointsB != null && (updateMinMaxHere || pointsB.Count == samplePerScreen))
            {
                pBMinAccum = Math.Min(pointsB.MinY, pBMinAccum);
                pBMaxAccum = Math.Max(pointsB.MaxY, pBMaxAccum);
            }

            // Draw the intersection lines if the graph changed...
            // Call this everytime lastmousex changes and there is a trace underneath...
            if (mustRedraw && mousePosLine.IsVisible)
            {


                int firstXValue;
                TimedPointArray bppl;
                double yValue;
                RemoveVDASIntersectionLines();

                Location loc;
                bool cursorLocSet = false;

                foreach (LineItem curve in offscreenPane.CurveList)
                {
                    if (!curve.IsPersistanceTrace && !curve.IsBestFitTrace)
                    {
                        bppl = (TimedPointArray)curve.Points;

                        firstXValue = (int)bppl.GetX(0);

                        // Only live traces that cover the mouse column get an intersection marker.
                        // Fading trails and fitted curves are skipped.
                        if (mouseIndexX < firstXValue + bppl.Count && mouseIndexX >= 0 && mouseIndexX >= firstXValue)
                        {
                            firstXValue = (int)bppl.GetX(0);
                            yValue = bppl.GetY(mouseIndexX - firstXValue);

                            Axis aY = curve.GetYAxis(offscreenPane);
                            Scale ySc = aY.Scale;
                            // Converts the value to an axis fraction measured from the top. For
                            // example, y = 2.5 on a 0 to 10 scale gives 0.75.
                            double yFraction = 1.0 - (yValue / (ySc.Max - ySc.Min));

                            loc = new Location(0, yFraction, 1, 0, CoordType.AxisFraction,
                                AlignH.Center, AlignV.Center);

                            if (bppl.Channel == VdasChannel.ChannelA)
                            {
                                parameters.ChannelA.CursorY = (float)yValue - (float)yOffsetA;
                            }
                            else if (bppl.Channel == VdasChannel.ChannelB)
                            {
                                parameters.ChannelB.CursorY = (float)yValue - (float)yOffsetB;
                            }


                            // The horizontal marker is drawn only when the value lies inside the
                            // axis range, but the CursorY readout above is updated in any case.
                            if (!(yValue > ySc.Max || yValue < ySc.Min))
                            {   // The 2 cursors will now display to the nearest other line
                                LineObj l = new LineObj();
                                l.Location = loc;
                                l.ZOrder = ZOrder.B_InFront;

                                // This becomes Red when the cursor intersects it
                                l.Line.Color = Color.Red;
                                l.Line.Style = System.Drawing.Drawing2D.DashStyle.Solid;

                                offscreenPane.GraphObjList.Add(l);
                                l.IsVDASPlusIntersectionLine = true;

                                if (!cursorLocSet)
                                {// Update so the label in traceWin is right
                                    if (plArray.HasWrapped)
                                    {   // Takes care of case where push array has overrun and needs to wrap around
                                        // The cursor sample number is the mouse column plus the
                                        // trace's start, counted from the oldest sample when the
                                        // buffer has wrapped.
                                        cursorX = mouseIndexX + plArray.ValuesBetweenIndices(plArray.StartIndex, bppl.MinIndex);
                                    }
                                    else
                                    {
                                        cursorX = mouseIndexX + bppl.MinIndex;
                                    }
                                    cursorLocSet = true;
                                }
                            }
                        }
                    }
                }
                lastMouseX = currentMouseX;
            }
            if (cursorX < -.51)//CS :: cursorX goes to -1 if sampling ends
            {
                cursorX = float.MaxValue;
            }
            #endregion

            #region (5) Move best-fit-curve traces to bottom of list
            List<LineItem> bestFitTraces = new List<LineItem>();

            foreach (LineItem li in offscreenPane.CurveList)
            {
                if (li.IsBestFitTrace)
                    bestFitTraces.Add(li);
            }
            foreach (LineItem li in bestFitTraces)
            {
                offscreenPane.CurveList.Move(offscreenPane.CurveList.IndexOf(li), -200);
            }
            bestFitTraces.Clear();
            #endregion

            // Now need to set up trigger and hCursor stuff
            int hCursorAVal = (int)offscreenPane.XAxis.Scale.ReverseTransform(markerBottomAMouse);
            int hCursorBVal = (int)offscreenPane.XAxis.Scale.ReverseTransform(markerBottomBMouse);
            // The time from marker A to marker B, unknown until both markers have been dragged
            deltaT = (markerBottomAMouse == -1 || markerBottomBMouse == -1) ? float.MaxValue : (float)((hCursorBVal - hCursorAVal) * parameters.Sampling.SampleInterval);

            #region (6) RENDER IMAGE
            VDASPlusBufferedGraphics gfx = null;
            bool didUpdateOffscreenBuffer = false;

            LockableGraphics gfxToRenderTo;
            // Double buffering: always draw into the buffer the UI is not currently showing. If
            // the last finished frame went to the odd buffer, draw into the even one, and the
            // reverse. After a successful draw, the flag is flipped below so PaintGraphImageToUI
            // picks up the new image.
            if (lastUpdatedEven == false)
                gfxToRenderTo = evenLockGfx;
            else
                gfxToRenderTo = oddLockGfx;

            if (gfxToRenderTo.haveDrawn == false)
            {   //If no render has occurred, this will trigger one:
                mustRedraw = true;
            }

            if (gfxToRenderTo.bufferedGfx != null)
            {
                // The buffer is touched only when something changed. Fade-only frames still redraw
                // because the curve colours changed.
                if (mustRedraw || scalingChanged)
                {   // Update offscreen bitmap usually due to a redraw
                    gfx = gfxToRenderTo.bufferedGfx;

                    // The buffer lock keeps PaintGraphImageToUI from blitting a half-drawn image,
                    // and keeps reallocation from disposing it mid-draw.
                    lock (gfxToRenderTo.lockObj)
                    {   // allow 1 thread to modify the image at a time
                        // DRAW IMAGE

                        Graphics gfxTemp = gfxToRenderTo.bufferedGfx.Graphics;

                        #region Speed/Quality Optimizations...

                        // Check for fast rendering...
                        bool quickDraw = acquiringData && displayMode == DisplayMode.Phosphor && (
                                            (parameters.Sampling.SampleTrigger == SamplingParams.SampleEvent.Timebase &&
                                            parameters.Sampling.SampleTimebase < SamplingParams.TimebaseValues.milliSec1));


                        if (gfxTemp.SmoothingMode != SmoothingMode.None)
                            gfxTemp.SmoothingMode = SmoothingMode.None;

                        if (quickDraw)
                        {   // Quick draw
                            if (gfxTemp.CompositingQuality != CompositingQuality.HighSpeed)
                                gfxTemp.CompositingQuality = CompositingQuality.HighSpeed;
                        }
                        else
                        {   // Quality draw
                            if (gfxTemp.CompositingQuality != CompositingQuality.HighQuality)
                                gfxTemp.CompositingQuality = CompositingQuality.HighQuality;
                        }

                        // Background and grid colour changes are applied here, on the render
                        // thread under the buffer lock, not in the property setters.
                        if (offscreenPane.Chart.Fill.Color != BackColor)
                        {
                            offscreenPane.Chart.Fill = new Fill(BackColor);
                        }
                        if (offscreenPane.YAxis.MajorGrid.Color != GridColor)
                        {
                            offscreenPane.YAxis.MajorGrid.Color = GridColor;
                            offscreenPane.XAxis.MajorGrid.Color = GridColor;
                            offscreenPane.YAxis.MinorGrid.Color = GridColor;
                            offscreenPane.XAxis.MinorGrid.Color = GridColor;
                            offscreenPane.YAxis.MinorTic.Color = GridColor;
                            offscreenPane.XAxis.MinorTic.Color = GridColor;
                            offscreenPane.YAxis.MajorTic.Color = GridColor;
                            offscreenPane.XAxis.MajorTic.Color = GridColor;
                            offscreenPane.XAxis.Color = GridColor;
                            offscreenPane.YAxis.Color = GridColor;
                            offscreenPane.Y2Axis.Color = GridColor;
                        }
                        #endregion

                        DateTime now = DateTime.UtcNow;
                        offscreenPane.Draw(gfxToRenderTo.bufferedGfx.Graphics);

                        // Update variables to report back to runtime settings:

                        lastRenderDuration = DateTime.UtcNow.Subtract(now).TotalMilliseconds;

                        // Done drawing
                        gfxToRenderTo.haveDrawn = true;
                    }
                    didUpdateOffscreenBuffer = true;

                }
            }// End mustRedraw

            // Record which mouse column and scroll origin this buffer was drawn for.
            // PaintGraphImageToUI compares them against the live values to report whether the
            // painted frame is already stale.
            if (didUpdateOffscreenBuffer)
            {   // Signal update to UI for new lastRenderMin Reference
                if (gfxToRenderTo == evenLockGfx)
                {
                    lastUpdatedEven = true;
                    evenDrawCnt++;
                    lastMouseXEven = currentMouseX;
                    lastRenderMinEven = lastRenderMin;
                }
                else
                {
                    lastUpdatedEven = false;
                    oddDrawCnt++;
                    lastMouseXOdd = currentMouseX;
                    lastRenderMinOdd = lastRenderMin;
                }

            }

            if (gfx != null)
            {   //UPDATE MIN AND MAX!!!
                if (pointsA != null &&
                    (pointsA.Count == samplePerScreen |
                    updateMinMaxHere))
                {   // pAMaxAccum this should always get updated where it was called before the renderer paintUI call. (Job #2, #56, pointsA.Count == samplePerSCreen event)
                    parameters.ChannelA.UpdateMinMax(pAMinAccum, pAMaxAccum);
                }

                if (pointsB != null &&
                        (pointsB.Count == samplePerScreen |
                         updateMinMaxHere))
                {   // Job #2, #56, pointB.Count == samplePerSCreen event
                    parameters.ChannelB.UpdateMinMax(pBMinAccum, pBMaxAccum);
                }
            }
            #endregion

            #region (7) Check & Apply Runtime Acceleration Options 
            // Hysteresis for low quality: it is entered when a draw takes over 300 ms and left
            // only once draws take under 40 ms with a full-screen trace. Even then it is left only
            // if one of the settings saved on entry has changed. Without that last condition, the
            // faster low-quality draws would switch quality back on at once and the mode would
            // oscillate.
            if (!forceLowQualityRender && (lastRenderDuration > 300))
            {   // Exhaust of possible things to do to speed things up:
                forceLowQualityRender = true;

                // Save/Set some settings here

                savedDisplayMode = displayMode;
                savedVoltsPerDivA = parameters.ChannelA.ValuePerVerticalDiv;
                savedVoltsPerDivB = parameters.ChannelB.ValuePerVerticalDiv;
                savedRenderRect = offscreenPane.Chart.Rect;
                savedAcquiringState = acquiringData;
                savedYOffsetA = yOffsetA;
                savedYOffsetB = yOffsetB;
                savedChAEnabled = parameters.ChannelA.Enabled;
                savedChBEnabled = parameters.ChannelB.Enabled;
            }
            else if (forceLowQualityRender && (lastRenderDuration < 40) &&
                        offscreenPane.CurveList.Count > 0 && offscreenPane.CurveList[0].Points.Count == samplePerScreen)
            {   // Check that conditions have changed before removing the acceleration

                if (displayMode != savedDisplayMode ||
                    savedVoltsPerDivA != parameters.ChannelA.ValuePerVerticalDiv ||
                    savedVoltsPerDivB != parameters.ChannelB.ValuePerVerticalDiv ||
                    savedRenderRect != offscreenPane.Chart.Rect ||
                    savedAcquiringState != acquiringData ||
                    savedYOffsetA != yOffsetA ||
                    savedYOffsetB != yOffsetB ||
                    savedChAEnabled != parameters.ChannelA.Enabled ||
                    savedChBEnabled != parameters.ChannelB.Enabled)
                {
                    forceLowQualityRender = false;
                }
            }
            #endregion

            // When stopped with no more curves than live sources, there is nothing left to
            // animate.
            if (offscreenPane.CurveList.Count <= liveSourceCount && acquiringData == false)
            {   // Not really sure what this is for anymore...
                continueUpdatingGraph = false;
            }

            #region (8) Release TimedPointArray if used for Post Processing
            // Release all of the post processor traces:
            for (cloop = listPostProcPts.Count - 1; cloop >= 0; cloop--)
            {
                listPostProcPts[cloop].Release();
            }

            listPostProcPts.Clear();
            #endregion

            #region (9) Return the render type (calling method determines if re-render occurs from this boolean)
            // Updated means new content, and the loop repeats at once. PhosphorOnly means only the
            // fading changed, so the next pass comes after 50 ms. NotUpdated idles for up to 100
            // ms.
            if (mustRedraw)
                return RenderResult.Updated;
            else if (scalingChanged)
                return RenderResult.PhosphorOnly;
            else
                return RenderResult.NotUpdated;
            #endregion
        }

        private void RemoveVDASIntersectionLines()
        {
            if (offscreenPane.GraphObjList.Count > 0)
            {
                for (int i = offscreenPane.GraphObjList.Count - 1; i >= 0; i--)
                {
                    LineObj l = offscreenPane.GraphObjList[i] as LineObj;
                    if (l != null && l.IsVDASPlusIntersectionLine)
                    {
                        offscreenPane.GraphObjList.Remove(l);
                    }
                }
            }
        }

    }
}
