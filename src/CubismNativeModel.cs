using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Brisaza.Core.Utils;
using Brisaza.Core.Mods;
using Brisaza.Live2D.Cubism.Core;
using Godot;

namespace Brisaza.Live2D.Cubism.Framework
{
    /// <summary>
    /// Manages an active Live2D model instance, owning the native model memory.
    /// </summary>
    public class CubismNativeModel : IDisposable
    {
        private IntPtr _model;
        private GCHandle _mocAlignedHandle;
        private GCHandle _modelAlignedHandle;

        // Logging delegate that routes Cubism Core messages to GameLogger
        private static readonly CubismCoreBindings.CsmLogDelegate NativeLogDelegate;
        private static bool _nativeLogWired;

        static CubismNativeModel()
        {
            NativeLogDelegate = OnNativeLog;

            WireNativeLog();
        }

        private static void WireNativeLog()
        {
            if (_nativeLogWired) return;
            _nativeLogWired = true;

            CubismCoreBindings.csmSetLogFunction(NativeLogDelegate);
        }

        private static void OnNativeLog(IntPtr messagePtr)
        {
            if (messagePtr == IntPtr.Zero) return;
            string message = Marshal.PtrToStringAnsi(messagePtr) ?? string.Empty;
            // LIVE2D-CORE category, plain level.
            GameLogger.Log("LIVE2D-CORE", message, LogLevel.Normal);
        }

        /// <summary>All textures for all texture atlases.</summary>
        public ImageTexture[]? Textures { get; private set; }

        /// <summary>Total number of drawables.</summary>
        public int DrawableCount => _drawableCount;
        private int _drawableCount;

        /// <summary>Total number of parameters.</summary>
        public int ParameterCount => _parameterCount;
        private int _parameterCount;

        /// <summary>Canvas width in units.</summary>
        public float CanvasWidth { get; private set; }

        /// <summary>Canvas height in units.</summary>
        public float CanvasHeight { get; private set; }

        /// <summary>Pixels per unit ratio.</summary>
        public float PixelsPerUnit { get; private set; }

        /// <summary>Whether a model is loaded.</summary>
        public bool IsLoaded => _model != IntPtr.Zero;

        /// <summary>Pointer to the native model (for framework layers).</summary>
        public nint ModelPtr => _model;

        /// <summary>Loads model data from a .moc3 file buffer.</summary>
        /// <param name="mocBytes">The .moc3 file contents.</param>
        public unsafe void LoadMoc(byte[] mocBytes)
        {
            if (IsLoaded)
            {
                throw new InvalidOperationException("LoadMoc: a moc is already loaded in this CubismNativeModel instance. Create a new instance to load another model.");
            }

            // 1. Allocate an aligned buffer for the moc data
            int byteCount = (mocBytes.Length + CubismCoreBindings.AlignofMoc - 1) / CubismCoreBindings.AlignofMoc * CubismCoreBindings.AlignofMoc;
            byte[] alignedBuffer = new byte[byteCount + CubismCoreBindings.AlignofMoc];
            _mocAlignedHandle = GCHandle.Alloc(alignedBuffer, GCHandleType.Pinned);

            try
            {
                IntPtr alignedPtr = _mocAlignedHandle.AddrOfPinnedObject();
                long alignedAddr = ((long)alignedPtr + CubismCoreBindings.AlignofMoc - 1L) / CubismCoreBindings.AlignofMoc * CubismCoreBindings.AlignofMoc;
                IntPtr alignedMocPtr = (IntPtr)alignedAddr;

                Marshal.Copy(mocBytes, 0, alignedMocPtr, mocBytes.Length);

                uint size = (uint)byteCount;

                // 2. Validate
                uint mocVersion = CubismCoreBindings.csmGetMocVersion((void*)alignedMocPtr, size);
                uint latestVersion = CubismCoreBindings.csmGetLatestMocVersion();
                if (mocVersion == 0)
                {
                    GameLogger.Log("LIVE2D", "LoadMoc: buffer is not a recognized .moc3 file (csmGetMocVersion returned 0)", LogLevel.Error);
                    throw new InvalidOperationException("The .moc3 buffer is not a recognized moc3 file");
                }
                if (mocVersion > latestVersion)
                {
                    GameLogger.Log("LIVE2D", $"LoadMoc: .moc3 version {mocVersion} is newer than Cubism Core {latestVersion} — ship a newer Live2DCubismCore.dll", LogLevel.Error);
                    throw new InvalidOperationException($".moc3 version {mocVersion} is not supported by Cubism Core {latestVersion}");
                }
                if (CubismCoreBindings.csmHasMocConsistency((void*)alignedMocPtr, size) != 1)
                {
                    GameLogger.Log("LIVE2D", "LoadMoc: .moc3 failed the consistency check (csmHasMocConsistency != 1) — data is corrupted", LogLevel.Error);
                    throw new InvalidOperationException(".moc3 data is inconsistent (csmHasMocConsistency failed)");
                }

                // 3. Revive moc in-place
                IntPtr moc = CubismCoreBindings.csmReviveMocInPlace((void*)alignedMocPtr, size);
                if (moc == IntPtr.Zero)
                {
                    GameLogger.Log("LIVE2D", "LoadMoc: csmReviveMocInPlace failed — .moc3 data is invalid or corrupted", LogLevel.Error);
                    throw new InvalidOperationException("csmReviveMocInPlace failed");
                }

                // 4. Initialize model in-place
                //
                // The destination buffer must be 16-byte aligned. The pinned GCHandle
                // keeps the buffer in place for the lifetime of the model.
                uint sizeofModel = CubismCoreBindings.csmGetSizeofModel(moc);
                byte[] alignedModelBuffer = new byte[(int)sizeofModel + CubismCoreBindings.AlignofModel];
                _modelAlignedHandle = GCHandle.Alloc(alignedModelBuffer, GCHandleType.Pinned);
                IntPtr pinnedModelAddr = _modelAlignedHandle.AddrOfPinnedObject();
                long alignedModelAddr = ((long)pinnedModelAddr + CubismCoreBindings.AlignofModel - 1L) / CubismCoreBindings.AlignofModel * CubismCoreBindings.AlignofModel;
                IntPtr alignedModelPtr = (IntPtr)alignedModelAddr;

                _model = CubismCoreBindings.csmInitializeModelInPlace(moc, (void*)alignedModelPtr, sizeofModel);
                if (_model == IntPtr.Zero)
                {
                    GameLogger.Log("LIVE2D", "LoadMoc: csmInitializeModelInPlace failed — model memory allocation failed", LogLevel.Error);
                    throw new InvalidOperationException("csmInitializeModelInPlace failed");
                }
            }
            catch
            {
                // Partial failure after csmReviveMocInPlace / csmInitializeModelInPlace
                // - release any pins we took so we don't leak the aligned buffers, then rethrow.
                if (_mocAlignedHandle.IsAllocated)
                    _mocAlignedHandle.Free();
                if (_modelAlignedHandle.IsAllocated)
                    _modelAlignedHandle.Free();
                _mocAlignedHandle = default;
                _modelAlignedHandle = default;
                throw;
            }

            // 5. Read canvas info
            CubismCoreBindings.csmVector2 canvasSize = default, canvasOrigin = default;
            float ppu = 0;
            CubismCoreBindings.csmReadCanvasInfo(_model, &canvasSize, &canvasOrigin, &ppu);
            CanvasWidth = canvasSize.X;
            CanvasHeight = canvasSize.Y;
            PixelsPerUnit = ppu;

            // 6. Read counts
            _drawableCount = CubismCoreBindings.csmGetDrawableCount(_model);
            _parameterCount = CubismCoreBindings.csmGetParameterCount(_model);

        }

        /// <summary>
        /// Loads a complete Live2D model from a .model3.json file via the mod provider.
        /// Reads the .moc3, textures, and texture paths from the model3.json's FileReferences.
        /// </summary>
        /// <param name="model3JsonBytes">The .model3.json file contents.</param>
        /// <param name="modelDir">Base directory of the model (for resolving relative paths).</param>
        /// <param name="provider">IModFileProvider for loading files from vanilla or mods.</param>
        public void LoadFromProvider(byte[] model3JsonBytes, string modelDir, IModFileProvider provider)
        {
            // Parse model3.json
            using var doc = JsonDocument.Parse(model3JsonBytes);
            var refs = doc.RootElement.GetProperty("FileReferences");

            // Read .moc3
            string mocRelPath = refs.GetProperty("Moc").GetString()!;

            var mocBytes = ReadFile(modelDir, mocRelPath, provider);
            if (mocBytes == null)
            {
                GameLogger.Log("LIVE2D", $"LoadFromProvider: .moc3 not found '{mocRelPath}'", LogLevel.Error);
                return;
            }
            LoadMoc(mocBytes);

            // Read texture paths
            var texPaths = new List<string>();
            if (refs.TryGetProperty("Textures", out var texs))
            {
                foreach (var t in texs.EnumerateArray())
                    texPaths.Add(t.GetString()!);
            }

            // Load texture atlases
            LoadTextures(texPaths, modelDir, provider);
        }

        // Resolves a modelDir-relative path to absolute via the mod provider.
        private static byte[]? ReadFile(string baseDir, string relativePath, IModFileProvider provider)
        {
            string normalized = relativePath.Replace('\\', '/');
            string absolutePath = string.IsNullOrEmpty(baseDir) ? normalized : $"{baseDir}/{normalized}";
            byte[]? data = provider.ReadFileBinary(absolutePath);
            if (data == null)
                GameLogger.Log("LIVE2D", $"ReadFile: provider returned null for '{absolutePath}'", LogLevel.Warning);
            return data;
        }

        // Decodes each PNG/JPEG in paths into Textures, indexed by atlas order.
        private void LoadTextures(List<string> paths, string modelDir, IModFileProvider provider)
        {
            Textures = new ImageTexture[paths.Count];

            for (int i = 0; i < paths.Count; i++)
            {
                byte[]? data = ReadFile(modelDir, paths[i], provider);
                if (data == null || data.Length == 0)
                {
                    GameLogger.Log("LIVE2D", $"LoadTextures: failed to read texture '{paths[i]}'", LogLevel.Warning);
                    continue;
                }

                var image = new Image();
                Error loadError;
                // Magic byte sniffing
                if (data[0] == 0x89 && data[1] == 0x50)
                    loadError = image.LoadPngFromBuffer(data);
                else
                    loadError = image.LoadJpgFromBuffer(data);

                if (loadError != Error.Ok)
                {
                    GameLogger.Log("LIVE2D", $"LoadTextures: failed to decode '{paths[i]}' — error={loadError}", LogLevel.Warning);
                    continue;
                }

                // Ensure RGBA8 so the texel carries alpha.
                if (image.GetFormat() != Image.Format.Rgba8)
                    image.Convert(Image.Format.Rgba8);

                // Generate mipmaps without renormalizing.
                image.GenerateMipmaps(false);

                var tex = ImageTexture.CreateFromImage(image);
                Textures[i] = tex;
                int w = image.GetWidth(), h = image.GetHeight();
                image.Dispose();
                GameLogger.Log("LIVE2D", $"LoadTextures: loaded '{paths[i]}' ({data.Length}b, {w}x{h})", LogLevel.Normal);
            }
        }

        /// <summary>Updates the model state (parameters, deformations, and blendings).</summary>
        public void UpdateModel()
        {
            if (_model == IntPtr.Zero) return;
            CubismCoreBindings.csmUpdateModel(_model);
        }

        /// <summary>Resets dynamic flags.</summary>
        public void ResetDynamicFlags()
        {
            if (_model == IntPtr.Zero) return;
            CubismCoreBindings.csmResetDrawableDynamicFlags(_model);
        }

        /// <summary>Returns the total number of drawables.</summary>
        public int GetDrawableCount() => _drawableCount;

        /// <summary>Dynamic Flags Buffer: bitmap for changed properties per drawable.</summary>
        public unsafe byte* GetDynamicFlags() => CubismCoreBindings.csmGetDrawableDynamicFlags(_model);

        /// <summary>Constant Flags Buffer: constant flags per drawable.</summary>
        public unsafe byte* GetConstantFlags() => CubismCoreBindings.csmGetDrawableConstantFlags(_model);

        /// <summary>Texture Index Buffer: texture indices per drawable.</summary>
        public unsafe int* GetTextureIndices() => CubismCoreBindings.csmGetDrawableTextureIndices(_model);

        /// <summary>Vertex Count Buffer: vertex counts per drawable.</summary>
        public unsafe int* GetVertexCounts() => CubismCoreBindings.csmGetDrawableVertexCounts(_model);

        /// <summary>Vertex Position Buffer: vertex positions from rendered visibles.</summary>
        public unsafe CubismCoreBindings.csmVector2** GetVertexPositions() => CubismCoreBindings.csmGetDrawableVertexPositions(_model);

        /// <summary>Vertex UV Buffer: texture coordinates per drawable.</summary>
        public unsafe CubismCoreBindings.csmVector2** GetVertexUvs() => CubismCoreBindings.csmGetDrawableVertexUvs(_model);

        /// <summary>Index Count Buffer: index counts per drawable.</summary>
        public unsafe int* GetIndexCounts() => CubismCoreBindings.csmGetDrawableIndexCounts(_model);

        /// <summary>Index Buffer: drawable indices.</summary>
        public unsafe ushort** GetIndices() => CubismCoreBindings.csmGetDrawableIndices(_model);

        /// <summary>Opacity Buffer: opacities per drawable.</summary>
        public unsafe float* GetOpacities() => CubismCoreBindings.csmGetDrawableOpacities(_model);

        /// <summary>Draw order Buffer: manual relative draw order (non-graph).</summary>
        public unsafe int* GetDrawOrders() => CubismCoreBindings.csmGetDrawableDrawOrders(_model);

        /// <summary>Render Order Buffer: final render order (graph-processed).</summary>
        public unsafe int* GetRenderOrders() => CubismCoreBindings.csmGetRenderOrders(_model);

        /// <summary>Mask Count Buffer: mask counts per drawable.</summary>
        public unsafe int* GetMaskCounts() => CubismCoreBindings.csmGetDrawableMaskCounts(_model);

        /// <summary>Masks Buffer: mask input indices.</summary>
        public unsafe int** GetMasks() => CubismCoreBindings.csmGetDrawableMasks(_model);

        /// <summary>Multiply color per drawable.</summary>
        public unsafe CubismCoreBindings.csmVector4* GetMultiplyColors() => CubismCoreBindings.csmGetDrawableMultiplyColors(_model);

        /// <summary>Screen color per drawable.</summary>
        public unsafe CubismCoreBindings.csmVector4* GetScreenColors() => CubismCoreBindings.csmGetDrawableScreenColors(_model);

        /// <summary>Parameter values Buffer.</summary>
        public unsafe float* GetParameterValues() => CubismCoreBindings.csmGetParameterValues(_model);

        /// <summary>Parameter minimum value Buffer.</summary>
        public unsafe float* GetParameterMinimumValues() => CubismCoreBindings.csmGetParameterMinimumValues(_model);

        /// <summary>Parameter maximum value Buffer.</summary>
        public unsafe float* GetParameterMaximumValues() => CubismCoreBindings.csmGetParameterMaximumValues(_model);

        /// <summary>Parameter default value Buffer.</summary>
        public unsafe float* GetParameterDefaultValues() => CubismCoreBindings.csmGetParameterDefaultValues(_model);

        /// <summary>Parameter ID strings Buffer (array of pointers).</summary>
        public unsafe nint GetParameterIds() => CubismCoreBindings.csmGetParameterIds(_model);

        /// <summary>Reads a string from a pointer array at the specified index.</summary>
        public static unsafe string? ReadStringFromPtrArray(nint ptrArray, int index)
        {
            byte* p = *(byte**)(ptrArray + index * IntPtr.Size);
            return Marshal.PtrToStringAnsi((nint)p);
        }

        /// <summary>Returns the total number of parts.</summary>
        public int GetPartCount() => CubismCoreBindings.csmGetPartCount(_model);

        /// <summary>Part opacity Buffer.</summary>
        public unsafe float* GetPartOpacities() => CubismCoreBindings.csmGetPartOpacities(_model);

        /// <summary>Part ID strings Buffer (array of pointers).</summary>
        public unsafe nint GetPartIds() => CubismCoreBindings.csmGetPartIds(_model);

        private float[]? _savedParameterValues;

        /// <summary>Saves current parameter values (snapshot before animation sync).</summary>
        public unsafe void SaveParameters()
        {
            if (_model == IntPtr.Zero) return;
            var p = GetParameterValues();
            if (_savedParameterValues == null || _savedParameterValues.Length != _parameterCount)
                _savedParameterValues = new float[_parameterCount];
            for (int i = 0; i < _parameterCount; i++)
                _savedParameterValues[i] = p[i];
        }

        /// <summary>Restores saved parameter values before applying animation blend.</summary>
        public unsafe void LoadParameters()
        {
            if (_model == IntPtr.Zero || _savedParameterValues == null) return;
            var p = GetParameterValues();
            int count = Math.Min(_parameterCount, _savedParameterValues.Length);
            for (int i = 0; i < count; i++)
                p[i] = _savedParameterValues[i];
        }

        /// <summary>Releases unmanaged resources.</summary>
        public void Dispose()
        {
            if (_mocAlignedHandle.IsAllocated) _mocAlignedHandle.Free();
            if (_modelAlignedHandle.IsAllocated) _modelAlignedHandle.Free();
            _model = IntPtr.Zero;
        }
    }
}
