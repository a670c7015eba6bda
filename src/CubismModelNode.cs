/*
 * Loads a Live2D Cubism model out of mod files into a Godot 2D node and runs its animation every
 * frame. LoadModelFromMod picks the mod's file provider and loads the native model. FinishSetup
 * then parses the settings JSON, builds the parameter and part tables and the optional effects,
 * builds the renderer, records the content bounds and registers with the scene's EventController.
 * OnUpdate applies the layout once, then layers motions, manual overrides, eye blink, expressions,
 * face tracking, breath, physics and pose before updating the native model and renderer.
 * SetLiveParameter feeds the per-frame loop through _manualValues and _parameterIndexById, and
 * later motion and expression loads resolve paths through _fileProvider and _modelDir.
 */
using System;
using System.Collections.Generic;
using Brisaza.Core.Mods;
using Brisaza.Core.UI.Event;
using Brisaza.Core.Utils;
using Godot;

namespace Brisaza.Live2D.Cubism.Framework;

public partial class CubismModelNode : Node2D, IOnUpdateEvent, IEventPriority
{
    /// <summary>
    /// Swapped on each successful load and disposed in _ExitTree; every per-frame step reads and
    /// writes its parameter buffer.
    /// </summary>
    private CubismNativeModel _nativeModel;
    private CubismRenderer2D _renderer;
    private CubismModelSettingJson _modelSetting;
    private CubismEyeBlink _eyeBlink;
    private CubismBreath _breath;
    private CubismPose _pose;
    private CubismPhysics _physics;

    /// <summary>
    /// Content size and center come from the renderer once in FinishSetup, and DeferredApplyLayout
    /// waits on _contentBoundsReady before using them.
    /// </summary>
    private Vector2 _contentSize;
    private Vector2 _contentCenter;
    private bool _contentBoundsReady;

    private CubismTargetPoint _targetPoint = new();

    /// <summary>
    /// Sum of every frame's dt, used as the clock both when motions start and when the motion
    /// queues update.
    /// </summary>
    private float _userTimeSeconds;

    /// <summary>
    /// Motions and expressions use separate queues so that OnUpdate can run eye blink between the
    /// two.
    /// </summary>
    private CubismMotionQueueManager _motionManager = new();
    private CubismMotionQueueManager _expressionManager = new();

    // Manual parameters set via SetLiveParameter — reapplied over the native
    // values every frame so JSON-driven effects cannot stomp the override.
    private readonly Dictionary<string, float> _manualValues = new();
    /// <summary>
    /// Maps a parameter id to its native buffer index; filled in SetupParameters and used by
    /// SetLiveParameter, ReapplyManualParameters and BuildFaceTrackCache.
    /// </summary>
    private readonly Dictionary<string, int> _parameterIndexById = new();

    // Cached face-tracking bindings (only the parameters that exist on the
    // loaded model). Built once after parameter setup so the per-frame loop
    // is index-based + branchless.
    private struct FaceTrackEntry
    {
        public int Index;
        public string Id;
        /// <summary>
        /// Selects whether the target point's X or Y drives this entry; Scale multiplies it, so
        /// targetX 0.5 with Scale 30 adds 15.
        /// </summary>
        public bool FromTargetX;
        public float Scale;
    }
    /// <summary>
    /// Stays empty until SetupParameters runs, so InjectFaceTrackParameters returns at once before
    /// a model is loaded.
    /// </summary>
    private FaceTrackEntry[] _faceTrackCache = Array.Empty<FaceTrackEntry>();

    public CubismParameter[] Parameters { get; private set; } = Array.Empty<CubismParameter>();
    public CubismPartOpacity[] PartOpacities { get; private set; } = Array.Empty<CubismPartOpacity>();

    /// <summary>
    /// Fractions of the parent size where the content center is placed by the fit layout; 0.5 and
    /// 0.5 center it.
    /// </summary>
    [Export] public float AnchorX { get; set; } = 0.5f;
    [Export] public float AnchorY { get; set; } = 0.5f;
    /// <summary>
    /// FitMode.None turns off automatic layout entirely in DeferredApplyLayout.
    /// </summary>
    [Export] public FitMode ScaleFit { get; set; } = FitMode.FitAuto;
    [Export] public bool EnableEyeBlink { get; set; } = true;
    [Export] public bool EnableBreath { get; set; } = false;
    [Export] public bool EnablePhysics { get; set; } = true;
    [Export] public bool EnablePose { get; set; } = true;

    public int Priority => 0;
    /// <summary>
    /// Returns 0 while no native model exists.
    /// </summary>
    public float CanvasWidth => _nativeModel?.CanvasWidth ?? 0f;
    public float CanvasHeight => _nativeModel?.CanvasHeight ?? 0f;

    private readonly List<string> _eyeBlinkIds = new();
    private readonly List<string> _lipSyncIds = new();

    /// <summary>
    /// Zero means no tick has been seen yet, so the first OnUpdate uses a fixed 0.016 s step.
    /// </summary>
    private ulong _lastTickMsec;

    /// <summary>
    /// Set only after a layout succeeds, so DeferredApplyLayout retries every frame until then.
    /// </summary>
    private bool _layoutApplied;
    private bool _loaded;

    public void LoadModelFromMod(string relativePath, string modId = null)
    {
        var mods = ModManager.Instance?.Mods;
        if (mods == null) { GameLogger.Log("LIVE2D", "LoadModelFromMod: no mods loaded", LogLevel.Error); return; }

        IModInfo mod = null;
        // An explicit modId is looked up directly without checking the file exists; a missing file
        // is caught when ReadFileBinary returns null.
        if (modId != null)
        {
            mods.TryGetValue(modId, out mod);
        }
        else
        {
            // Walk mods in priority order: highest mod (user content) wins
            // over Default when both provide the same file.
            var ordered = ModRegistry.Instance.GetOrderedModIds(true);
            // The first mod in the order whose provider reports the file wins; mods with no
            // FileProvider fail the == true test and are skipped.
            foreach (var id in ordered)
            {
                if (mods.TryGetValue(id, out var candidate) &&
                    candidate.FileProvider?.FileExists(relativePath) == true)
                {
                    mod = candidate;
                    break;
                }
            }
        }
        if (mod == null)
        {
            GameLogger.Log("LIVE2D", $"LoadModelFromMod: file '{relativePath}' not found in any mod", LogLevel.Error);
            return;
        }

        // Kept so that ReadModFile can later load physics, pose, motion and expression files from
        // the same mod.
        _fileProvider = mod.FileProvider;
        var data = _fileProvider.ReadFileBinary(relativePath);
        if (data == null)
        {
            GameLogger.Log("LIVE2D", $"LoadModelFromMod: file not found '{relativePath}' in mod '{modId ?? "?"}'", LogLevel.Error);
            return;
        }

        // "models/hero/hero.model3.json" gives "models/hero"; a path with no slash gives an empty
        // directory.
        _modelDir = relativePath.Contains('/') ? relativePath.Substring(0, relativePath.LastIndexOf('/')) : "";

        // The old model is disposed only after the new one reports IsLoaded.
        var previousModel = _nativeModel;
        _nativeModel = new CubismNativeModel();
        _nativeModel.LoadFromProvider(data, _modelDir, _fileProvider);
        if (!_nativeModel.IsLoaded)
        {
            GameLogger.Log("LIVE2D", $"LoadModelFromMod: native model load failed for '{relativePath}'", LogLevel.Error);
            return;
        }
        previousModel?.Dispose();

        FinishSetup(data);
    }

    private void FinishSetup(byte[] model3JsonBytes)
    {
        // The bytes read as the model file are parsed again as the model settings JSON.
        _modelSetting = new CubismModelSettingJson(model3JsonBytes);

        // SetupParameters must come first, because it builds the id lookup and the face-track
        // cache from the new model's table.
        SetupParameters();
        SetupParts();
        SetupEffects();

        // One renderer is created and reused across reloads; UpdateModel runs before BuildModel so
        // the renderer builds from computed drawable data.
        _renderer ??= new CubismRenderer2D(this);
        _nativeModel.UpdateModel();
        _renderer.BuildModel(_nativeModel);

        var bounds = _renderer.GetContentBounds();
        _contentSize = new Vector2(bounds.Size.X, bounds.Size.Y);
        _contentCenter = new Vector2(bounds.GetCenter().X, bounds.GetCenter().Y);
        _contentBoundsReady = true;
        GameLogger.Log("LIVE2D", $"contentBounds: center={_contentCenter} size={_contentSize}", LogLevel.Info);

        // Set before registering, so the first OnUpdate the controller delivers is not skipped.
        _loaded = true;

        // The node is driven only if an EventController exists at this path; otherwise OnUpdate is
        // never called through it.
        var eventController = GetNodeOrNull<SceneEventController>("/root/EventController");
        eventController?.AddUpdateEventListener(this);

        GameLogger.Log("LIVE2D", $"Model loaded: {_nativeModel.ParameterCount} params, {_nativeModel.DrawableCount} drawables, canvas={_nativeModel.CanvasWidth}x{_nativeModel.CanvasHeight}", LogLevel.Info);
    }

    public void OnUpdate()
    {
        if (!_loaded) return;

        var now = Time.GetTicksMsec();
        // Ticks of 1000 then 1033 ms give dt = 0.033 s.
        float dt = _lastTickMsec == 0 ? 0.016f : (now - _lastTickMsec) / 1000f;
        _lastTickMsec = now;

        // Layout waits for the update loop because parent and viewport sizes may still be zero at
        // load time.
        DeferredApplyLayout();

        _userTimeSeconds += dt;

        _targetPoint.Update(dt);

        // Only motion output falls between LoadParameters and SaveParameters; every layer after
        // SaveParameters is reapplied each frame on top.
        _nativeModel.LoadParameters();

        _motionManager.DoUpdateMotion(_nativeModel, _userTimeSeconds);
        _nativeModel.SaveParameters();

        // Reapply manually-set parameters AFTER motions but BEFORE EyeBlink/
        // Physics, so SetLiveParameter values are what the rest of the
        // pipeline (EyeBlink dampening, Physics back-coupling) sees.
        ReapplyManualParameters();

        // EyeBlink BEFORE Expressions: EyeOpen/Close weight=1 would overwrite ParamEyeLOpen
        _eyeBlink?.UpdateParameters(_nativeModel, dt);

        _expressionManager.DoUpdateMotion(_nativeModel, _userTimeSeconds);

        // Runs after expressions and adds onto their values; ids pinned by SetLiveParameter are
        // skipped.
        InjectFaceTrackParameters();
        _breath?.UpdateParameters(_nativeModel, dt);
        // Physics runs after face tracking and breath, so it sees the head angles they wrote.
        _physics?.Evaluate(_nativeModel, dt);
        _pose?.UpdateParameters(_nativeModel, dt);

        // Native model first, then the renderer, so the renderer reads this frame's deformed
        // drawables.
        _nativeModel.UpdateModel();
        _renderer.UpdateModel();
    }

    public override void _ExitTree()
    {
        // Unregisters before disposing, and clearing _loaded makes any later OnUpdate or
        // StartMotion return early.
        GetNodeOrNull<SceneEventController>("/root/EventController")?.RemoveUpdateEventListener(this);
        _nativeModel?.Dispose();
        _nativeModel = null;
        _loaded = false;
    }

    private unsafe void InjectFaceTrackParameters()
    {
        // The cache is empty when the model has none of the four tracked parameters.
        if (_faceTrackCache.Length == 0) return;

        // Raw pointer into the native buffer; cached indices stay valid because the cache is
        // rebuilt together with the parameter table.
        float* values = _nativeModel.GetParameterValues();
        float targetX = _targetPoint.X;
        float targetY = _targetPoint.Y;

        for (int i = 0; i < _faceTrackCache.Length; i++)
        {
            var entry = _faceTrackCache[i];
            // Skip if the caller pinned this parameter via SetLiveParameter.
            if (_manualValues.ContainsKey(entry.Id)) continue;

            // Additive with no clamping here: ParamAngleX at 2 with targetX -0.5 and Scale 30
            // becomes 2 - 15 = -13.
            float* slot = values + entry.Index;
            *slot = *slot + (entry.FromTargetX ? targetX : targetY) * entry.Scale;
        }
    }

    private unsafe void ReapplyManualParameters()
    {
        // Ids missing from the current lookup are skipped rather than written.
        if (_manualValues.Count == 0) return;
        float* values = _nativeModel.GetParameterValues();
        foreach (var kvp in _manualValues)
        {
            if (!_parameterIndexById.TryGetValue(kvp.Key, out int i)) continue;
            // Overwrites whatever the motion queue wrote to this slot during the frame.
            values[i] = kvp.Value;
        }
    }

    private string _modelDir;
    private IModFileProvider _fileProvider;

    private void DeferredApplyLayout()
    {
        // Returns early until content bounds exist; the fit path also waits for a positive parent
        // size, and the flag stays false so the next frame retries.
        if (_layoutApplied || ScaleFit == FitMode.None) return;

        if (!_contentBoundsReady)
        {
            return;
        }

        // A non-empty layout map from the model settings takes priority over ScaleFit.
        var layout = _modelSetting?.GetLayoutMap();
        if (layout != null && layout.Count > 0)
        {
            ApplyLayoutFromModelSetting(layout);
        }
        else
        {
            var parentSize = GetParentSize();
            if (parentSize.X <= 0 || parentSize.Y <= 0) return;

            float contentW = _contentSize.X;
            float contentH = _contentSize.Y;
            if (contentW <= 0 || contentH <= 0) return;

            // Stays 1 for any mode not listed below.
            float scale = 1f;
            switch (ScaleFit)
            {
                case FitMode.FitWidth:
                    scale = parentSize.X / contentW;
                    break;
                case FitMode.FitHeight:
                    scale = parentSize.Y / contentH;
                    break;
                case FitMode.FitAuto:
                    // Parent 1920x1080 with content 800x1600 gives min(2.4, 0.675) = 0.675.
                    scale = Mathf.Min(parentSize.X / contentW, parentSize.Y / contentH);
                    break;
            }

            Scale = new Vector2(scale, scale);
            // Places the scaled content center at the anchor: with AnchorX 0.5, parent width 1920,
            // center X 0 and scale 0.675, X is 960.
            Position = new Vector2(
                parentSize.X * AnchorX - _contentCenter.X * scale,
                parentSize.Y * AnchorY - _contentCenter.Y * scale
            );

            _layoutApplied = true;
            GameLogger.Log("LIVE2D", $"ApplyLayout: parentSize={parentSize} contentSize={contentW}x{contentH} contentCenter={_contentCenter} scale={scale} pos={Position}", LogLevel.Info);
        }
    }

    private void ApplyLayoutFromModelSetting(Dictionary<string, float> layout)
    {
        // A non-positive pixels-per-unit falls back to 1 to avoid dividing by zero.
        float ppu = _nativeModel.PixelsPerUnit;
        if (ppu <= 0) ppu = 1f;

        // The matrix works in model units: canvas pixels divided by ppu.
        var matrix = new CubismModelMatrix(CanvasWidth / ppu, CanvasHeight / ppu);
        matrix.SetupFromLayout(layout);

        var parentSize = GetParentSize();
        // One matrix unit maps to half the parent height in pixels, so a 1080 high parent gives
        // 540; with no height it falls back to ppu.
        float fitScale = parentSize.Y > 0 ? parentSize.Y / 2f : ppu;

        // Matrix scale 1 with fitScale 540 and ppu 1000 gives a node scale of 0.54.
        Scale = new Vector2(matrix.ScaleX * fitScale / ppu, matrix.ScaleY * fitScale / ppu);
        // Translate Y is negated to map onto Godot's downward Y axis.
        Position = new Vector2(
            matrix.TranslateX * fitScale,
            -matrix.TranslateY * fitScale
        );

        _layoutApplied = true;
        GameLogger.Log("LIVE2D", $"ApplyModelSettingLayout: matrixScale=({matrix.ScaleX:F3},{matrix.ScaleY:F3}) translate=({matrix.TranslateX:F3},{matrix.TranslateY:F3}) nodeScale={Scale} pos={Position}", LogLevel.Info);
    }

    private Vector2 GetParentSize()
    {
        var parent = GetParent();
        // Uses a Control parent's size only when both sides are positive; otherwise it falls back
        // to the viewport rectangle.
        if (parent is Control ctrl && ctrl.Size.X > 0 && ctrl.Size.Y > 0)
            return ctrl.Size;
        // In a SubViewport, GetParent().Size may be 0 until the viewport is
        // laid out. GetViewportRect() (the node's own viewport) returns the
        // full viewport size in pixels, which is what we want.
        return GetViewportRect().Size;
    }

    private unsafe void SetupParameters()
    {
        // Each wrapper starts at its default value and keeps its native index for later writes.
        int count = _nativeModel.ParameterCount;
        Parameters = new CubismParameter[count];
        IntPtr idsPtr = _nativeModel.GetParameterIds();
        float* mins = _nativeModel.GetParameterMinimumValues();
        float* maxs = _nativeModel.GetParameterMaximumValues();
        float* defs = _nativeModel.GetParameterDefaultValues();

        for (int i = 0; i < count; i++)
        {
            Parameters[i] = new CubismParameter(_nativeModel)
            {
                Id = CubismNativeModel.ReadStringFromPtrArray(idsPtr, i),
                Index = i,
                MinimumValue = mins[i],
                MaximumValue = maxs[i],
                DefaultValue = defs[i],
                Value = defs[i]
            };
        }

        // Build id→index lookup and the face-tracking cache once the
        // parameter table is in place. Rebuilt only on model reload, so the
        // hot path stays branchless and O(1) per parameter.
        _parameterIndexById.Clear();
        // If an id repeats, the later index wins.
        for (int i = 0; i < count; i++) _parameterIndexById[Parameters[i].Id] = i;
        // Must run after the lookup is filled, since the cache resolves ids through it.
        _faceTrackCache = BuildFaceTrackCache();
    }

    private FaceTrackEntry[] BuildFaceTrackCache()
    {
        // Each tuple holds the parameter id, whether target X (true) or Y drives it, and the
        // multiplier: 30 for head angles and 1 for eye balls.
        var entries = new[]
        {
            ("ParamAngleX", true, 30f),
            ("ParamAngleY", false, 30f),
            ("ParamEyeBallX", true, 1.0f),
            ("ParamEyeBallY", false, 1.0f)
        };
        var list = new List<FaceTrackEntry>(entries.Length);
        foreach (var (id, fromX, scale) in entries)
        {
            // Parameters the model lacks are dropped, so the per-frame loop never looks them up.
            if (!_parameterIndexById.TryGetValue(id, out int idx)) continue;
            list.Add(new FaceTrackEntry { Index = idx, Id = id, FromTargetX = fromX, Scale = scale });
        }
        return list.ToArray();
    }

    private unsafe void SetupParts()
    {
        // Snapshots each part's current native opacity with its id and index.
        int count = _nativeModel.GetPartCount();
        PartOpacities = new CubismPartOpacity[count];
        IntPtr idsPtr = _nativeModel.GetPartIds();
        float* opacities = _nativeModel.GetPartOpacities();

        for (int i = 0; i < count; i++)
        {
            PartOpacities[i] = new CubismPartOpacity(_nativeModel)
            {
                Id = CubismNativeModel.ReadStringFromPtrArray(idsPtr, i),
                Index = i,
                Value = opacities[i]
            };
        }
    }

    private void SetupEffects()
    {
        // Cleared first so a reload does not add ids twice; both lists are later passed to every
        // motion in StartMotion.
        _eyeBlinkIds.Clear();
        for (int i = 0; i < _modelSetting.GetEyeBlinkParameterCount(); i++)
            _eyeBlinkIds.Add(_modelSetting.GetEyeBlinkParameterId(i));

        _lipSyncIds.Clear();
        for (int i = 0; i < _modelSetting.GetLipSyncParameterCount(); i++)
            _lipSyncIds.Add(_modelSetting.GetLipSyncParameterId(i));

        // Eye blink is created only when it is enabled and the settings list blink parameters.
        if (EnableEyeBlink && _eyeBlinkIds.Count > 0)
        {
            _eyeBlink = new CubismEyeBlink();
            _eyeBlink.SetParameterIds(_eyeBlinkIds);
        }

        if (EnableBreath)
        {
            _breath = new CubismBreath();
            // Breath always drives ParamBreath with these fixed wave settings.
            _breath.SetParameters([new() { ParameterId = "ParamBreath", Offset = 0.5f, Peak = 0.5f, Cycle = 3.2f, Weight = 0.5f }]);
        }

        // Physics and pose files are read relative to the model directory; a failed read logs a
        // warning and leaves that effect unset.
        var physicsFile = _modelSetting.GetPhysicsFileName();
        if (EnablePhysics && !string.IsNullOrEmpty(physicsFile))
        {
            var data = ReadModFile(physicsFile);
            if (data != null) _physics = new CubismPhysics(data);
            else GameLogger.Log("LIVE2D", $"SetupEffects: failed to read physics '{physicsFile}'", LogLevel.Warning);
        }

        var poseFile = _modelSetting.GetPoseFileName();
        if (EnablePose && !string.IsNullOrEmpty(poseFile))
        {
            var data = ReadModFile(poseFile);
            if (data != null) _pose = new CubismPose(data);
            else GameLogger.Log("LIVE2D", $"SetupEffects: failed to read pose '{poseFile}'", LogLevel.Warning);
        }
    }

    /// Resolve a model-relative path (e.g. "motion/X.motion3.json") against
    /// _modelDir and read the bytes from the mod's file provider.
    private byte[] ReadModFile(string relativePath)
    {
        // model3.json paths are forward-slash relative; FileProvider already
        // expects that, so just normalize separators and prepend the dir.
        string normalized = relativePath.Replace('\\', '/');
        // With _modelDir "models/hero", "motion\idle.motion3.json" becomes
        // "models/hero/motion/idle.motion3.json".
        string full = string.IsNullOrEmpty(_modelDir) ? normalized : _modelDir + "/" + normalized;
        var data = _fileProvider.ReadFileBinary(full);
        if (data == null) GameLogger.Log("LIVE2D", $"ReadModFile: provider returned null for '{full}'", LogLevel.Warning);
        return data;
    }

    /// <summary>
    /// OnUpdate advances the stored target, and InjectFaceTrackParameters then reads its X and Y.
    /// </summary>
    public void SetTargetPoint(float x, float y) => _targetPoint.Set(x, y);

    public CubismParameter FindParameter(string id)
    {
        // Linear scan that returns the first match, or null when the id is absent or no model is
        // loaded.
        foreach (var p in Parameters)
            if (p.Id == id) return p;
        return null;
    }

    public CubismPartOpacity FindPart(string id)
    {
        foreach (var p in PartOpacities)
            if (p.Id == id) return p;
        return null;
    }

    /// Direct-write into the per-model parameter buffer. Always records the
    /// value in _manualValues so InjectFaceTrackParameters and the rest of
    /// the pipeline observe it; takes effect on the next OnUpdate.
    public unsafe void SetLiveParameter(string id, float value)
    {
        // Writes the value at once and records it in _manualValues, so ReapplyManualParameters
        // rewrites it each frame after motions and face tracking leaves it alone.
        if (!_loaded)
        {
            GameLogger.Log("LIVE2D", $"SetLiveParameter: model not loaded, ignoring id='{id}'", LogLevel.Warning);
            return;
        }
        if (!_parameterIndexById.TryGetValue(id, out int index))
        {
            GameLogger.Log("LIVE2D", $"SetLiveParameter: parameter '{id}' not found", LogLevel.Warning);
            return;
        }
        float* values = _nativeModel.GetParameterValues();
        values[index] = value;
        _manualValues[id] = value;
        // Keeps the managed wrapper's Value in step with the native buffer.
        if (index < Parameters.Length)
            Parameters[index].Value = value;
    }

    public void StartMotion(string group, int no)
    {
        if (!_loaded) return;
        // Out-of-range motion numbers for the group are ignored silently.
        if (no < 0 || no >= _modelSetting.GetMotionCount(group)) return;

        var motionPath = _modelSetting.GetMotionFileName(group, no);
        var data = ReadModFile(motionPath);
        if (data == null) return;

        var motion = new CubismMotion(data);
        float fadeIn = _modelSetting.GetMotionFadeInTimeValue(group, no);
        float fadeOut = _modelSetting.GetMotionFadeOutTimeValue(group, no);
        // Only non-negative fade times from the settings replace the motion file's own values.
        if (fadeIn >= 0) motion.FadeInSeconds = fadeIn;
        if (fadeOut >= 0) motion.FadeOutSeconds = fadeOut;
        motion.SetEffectIds(_eyeBlinkIds, _lipSyncIds);
        // The motion starts on the same accumulated clock that OnUpdate later passes to
        // DoUpdateMotion.
        _motionManager.StartMotion(motion, autoDelete: true, _userTimeSeconds);
    }

    public void StartExpression(string expressionId)
    {
        if (!_loaded) return;

        // Matches expressions by name, first match only; an unknown name does nothing.
        for (int i = 0; i < _modelSetting.GetExpressionCount(); i++)
        {
            if (_modelSetting.GetExpressionName(i) == expressionId)
            {
                var expPath = _modelSetting.GetExpressionFileName(i);
                var data = ReadModFile(expPath);
                if (data == null) return;
                var expMotion = new CubismExpressionMotion(data);
                _expressionManager.StartMotion(expMotion, autoDelete: true, _userTimeSeconds);
                return;
            }
        }
    }

    /// <summary>
    /// Each call clears only its own queue, so stopping motions leaves expressions running and the
    /// reverse.
    /// </summary>
    public void StopMotion() => _motionManager.StopAllMotions();
    public void StopExpression() => _expressionManager.StopAllMotions();
}
