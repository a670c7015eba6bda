/*
 * Turns a Cubism native model's drawables into Godot 2D nodes under one parent node and keeps them
 * in step with the model. BuildModel reads the model's per-drawable native arrays and groups
 * masked drawables by their mask set. It gives each group a SubViewport that draws the mask
 * drawables into a texture, then creates one MeshInstance2D with a ShaderMaterial per drawable,
 * wired to its group's texture, channel and offset. UpdateModel later uses the model's dynamic
 * flags to push visibility, z order, colors, opacity and changed vertices, refreshes the mask
 * groups, and only then resets the flags. Model positions are always scaled by PixelsPerUnit with
 * Y negated, and mask meshes also subtract their group's offset.
 */
using Godot;
using System;
using System.Collections.Generic;
using Brisaza.Live2D.Cubism.Core;
using Brisaza.Core.Mods;
using Brisaza.Core.Mods.Resolvers;
using Brisaza.Core.Utils;

namespace Brisaza.Live2D.Cubism.Framework;

public class CubismRenderer2D
{
    /// <summary>
    /// Indexed by drawable index; an entry stays null when the drawable was skipped for bad counts
    /// or an unresolved shader, and UpdateModel skips those entries.
    /// </summary>
    private MeshInstance2D[] _meshInstances;
    /// <summary>
    /// Parallel to _meshInstances, with the same index and the same null entries.
    /// </summary>
    private ShaderMaterial[] _materials;
    /// <summary>
    /// Receives every drawable mesh and every mask SubViewport as children, so freeing those
    /// children is what tears the model down.
    /// </summary>
    private readonly Node2D _parentNode;
    private CubismNativeModel _model;
    /// <summary>
    /// Group index order is creation order. MaskGroupData is a struct, so any edit to a group must
    /// be written back into the list.
    /// </summary>
    private readonly List<MaskGroupData> _maskGroups = new List<MaskGroupData>();
    /// <summary>
    /// Per drawable, the index into _maskGroups, or -1 when the drawable has no masks.
    /// </summary>
    private int[] _drawableMaskGroupIndex;
    /// <summary>
    /// Per drawable, an RGBA selector with a 1 in each component whose slot holds one of its masks;
    /// it is passed to the shader's "channel" parameter.
    /// </summary>
    private Color[] _drawableMaskChannel;

    public CubismRenderer2D(Godot.Node2D parentNode)
    {
        _parentNode = parentNode;
    }

    /// <summary>
    /// Rebuilds all nodes from scratch and must run before UpdateModel does anything. Drawables
    /// with a vertex count outside 1..100000 or an index count outside 1..500000 get no mesh.
    /// </summary>
    public unsafe void BuildModel(CubismNativeModel model)
    {
        _model = model;
        // Queues the previous meshes and mask viewports for freeing and empties the groups, so a
        // second BuildModel does not stack duplicate children.
        ClearMeshes();

        int drawableCount = model.DrawableCount;
        _meshInstances = new Godot.MeshInstance2D[drawableCount];
        _materials = new Godot.ShaderMaterial[drawableCount];

        GameLogger.Log("LIVE2D", $"BuildModel ENTER: drawables={drawableCount} textures={model.Textures?.Length ?? 0} ppu={model.PixelsPerUnit} canvas={model.CanvasWidth}x{model.CanvasHeight}", LogLevel.Info);

        // Each of these native arrays is indexed by drawable index 0..drawableCount-1.
        int* orders = model.GetRenderOrders();
        GameLogger.Log("LIVE2D", "BuildModel: renderOrders ptr ok", LogLevel.Info);
        byte* flags = model.GetConstantFlags();
        byte* dynamicFlags = model.GetDynamicFlags();
        int* texIndices = model.GetTextureIndices();
        int* vertexCounts = model.GetVertexCounts();
        CubismCoreBindings.csmVector2** positions = model.GetVertexPositions();
        CubismCoreBindings.csmVector2** uvs = model.GetVertexUvs();
        int* indexCounts = model.GetIndexCounts();
        ushort** indices = model.GetIndices();
        float* opacities = model.GetOpacities();
        int* maskCounts = model.GetMaskCounts();
        GameLogger.Log("LIVE2D", "BuildModel: all native ptrs fetched", LogLevel.Info);

        // Log the first 10 render orders
        System.Text.StringBuilder ro = new System.Text.StringBuilder("renderOrders: ");
        for (int i = 0; i < Math.Min(drawableCount, 10); i++) ro.Append($"[{i}]={orders[i]} ");
        GameLogger.Log("LIVE2D", ro.ToString(), LogLevel.Info);
        // An out-of-range render order is only logged; the drawable still receives that value as
        // its ZIndex below.
        for (int i = 0; i < drawableCount; i++)
        {
            int o = orders[i];
            if (o < 0 || o >= drawableCount)
            {
                GameLogger.Log("LIVE2D", $"BuildModel BAD_RO: renderOrders[{i}]={o} — OUT OF RANGE [0,{drawableCount-1}]", LogLevel.Info);
            }
        }
        GameLogger.Log("LIVE2D", "BuildModel: renderOrders validated", LogLevel.Info);

        // Compute raw vertex bounds
        {
            // Diagnostic only: these bounds are logged and not stored anywhere.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int di = 0; di < drawableCount; di++)
            {
                int vc = vertexCounts[di];
                // Uses the same vertex-count limits as the mesh loop, so a drawable the mesh loop
                // skips is also left out of the bounds.
                if (vc <= 0 || vc > 100_000) { GameLogger.Log("LIVE2D", $"BuildModel BOUNDS_DIAG: di={di} vc={vc} SKIP", LogLevel.Info); continue; }
                var vp = positions[di];
                if (di == 0) GameLogger.Log("LIVE2D", $"BuildModel: drawable[0] vc={vc} vp0=({vp[0].X},{vp[0].Y})", LogLevel.Info);
                for (int vi = 0; vi < vc; vi++)
                {
                    if (vp[vi].X < minX) minX = vp[vi].X;
                    if (vp[vi].Y < minY) minY = vp[vi].Y;
                    if (vp[vi].X > maxX) maxX = vp[vi].X;
                    if (vp[vi].Y > maxY) maxY = vp[vi].Y;
                }
            }
            GameLogger.Log("LIVE2D", $"BuildModel: vertexBounds=({minX:F3},{minY:F3})-({maxX:F3},{maxY:F3}) ppu={model.PixelsPerUnit}", LogLevel.Info);
        }

        // Log UV bounds of each drawable
        for (int di = 0; di < drawableCount; di++)
        {
            int vc = vertexCounts[di];
            if (vc <= 0 || vc > 100_000) continue;
            var uv = uvs[di];
            // The start values 2 and -1 lie outside [0,1], so the first UV read replaces them.
            float minU = 2f, maxU = -1f, minV = 2f, maxV = -1f;
            for (int vi = 0; vi < vc; vi++)
            {
                if (uv[vi].X < minU) minU = uv[vi].X;
                if (uv[vi].Y < minV) minV = uv[vi].Y;
                if (uv[vi].X > maxU) maxU = uv[vi].X;
                if (uv[vi].Y > maxV) maxV = uv[vi].Y;
            }
            GameLogger.Log("LIVE2D", $"BuildModel: drawable[{di}] uvBounds=({minU:F3},{minV:F3})-({maxU:F3},{maxV:F3})", LogLevel.Info);
        }

        // Setup mask viewports
        BuildMaskGroups(model, maskCounts);
        // The groups must exist before their viewports are made, and both must exist before the
        // mesh loop, which reads each group's texture and offset.
        SetupMaskViewports(model);

        GameLogger.Log("LIVE2D", $"BuildModel: entering mesh loop, dc={drawableCount}", LogLevel.Info);
        for (int i = 0; i < drawableCount; i++)
        {
            int vc = vertexCounts[i];
            int ic = indexCounts[i];
            // A skipped drawable leaves null in _meshInstances and _materials.
            if (vc <= 0 || vc > 100_000 || ic <= 0 || ic > 500_000) continue;

            var arrayMesh = new Godot.ArrayMesh();
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Godot.Mesh.ArrayType.Max);

            var verts = new Godot.Vector2[vc];
            var uvsArr = new Godot.Vector2[vc];
            var indicesArr = new int[ic];

            var vPosPtr = positions[i];
            var vUvPtr = uvs[i];
            var indexPtr = indices[i];
            for (int v = 0; v < vc; v++)
            {
                // Scales model units to pixels and flips Y. With ppu 1000, the model point (0.5,
                // 0.25) becomes (500, -250).
                float px = vPosPtr[v].X * _model.PixelsPerUnit;
                float py = -vPosPtr[v].Y * _model.PixelsPerUnit;
                verts[v] = new Vector2(px, py);
                // Flips V, so a native v of 0.2 becomes 0.8.
                uvsArr[v] = new Vector2(vUvPtr[v].X, 1.0f - vUvPtr[v].Y);
            }
            for (int idx = 0; idx < ic; idx++) indicesArr[idx] = indexPtr[idx];

            arrays[(int)Godot.Mesh.ArrayType.Vertex] = verts;
            arrays[(int)Godot.Mesh.ArrayType.TexUV] = uvsArr;
            arrays[(int)Godot.Mesh.ArrayType.Index] = indicesArr;

            arrayMesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);

            // ZAsRelative is false, so the render order is used as an absolute z index rather than
            // being added to the parent's.
            var meshInstance = new Godot.MeshInstance2D { Mesh = arrayMesh, ZIndex = orders[i], ZAsRelative = false };

            int texIdx = texIndices[i];
            // An out-of-range texture index gives null; the mesh is still built without tex_main,
            // and a warning is logged further down.
            Godot.ImageTexture tex = (texIdx >= 0 && texIdx < model.Textures.Length) ? model.Textures[texIdx] : null;
            float op = opacities[i];
            GameLogger.Log("LIVE2D", $"BuildModel: drawable[{i}] opacity={op:F3}", LogLevel.Info);

            // The shader depends on whether the drawable is masked, whether the mask is inverted,
            // and the blend mode.
            Shader shader = ResolveShaderForDrawable(i, flags, maskCounts);
            if (shader == null)
            {
                GameLogger.Log("LIVE2D", $"BuildModel: drawable[{i}] SKIPPED — shader not resolved", LogLevel.Error);
                _meshInstances[i] = null;
                _materials[i] = null;
                continue;
            }

            var material = new Godot.ShaderMaterial { Shader = shader };
            // Opacity travels in the alpha of color_base. A zero channel and a zero mesh_offset
            // are the values an unmasked drawable keeps.
            material.SetShaderParameter("color_base", new Color(1f, 1f, 1f, op));
            material.SetShaderParameter("color_multiply", new Color(1f, 1f, 1f, 1f));
            material.SetShaderParameter("color_screen", new Color(0f, 0f, 0f, 0f));
            material.SetShaderParameter("channel", new Color(0f, 0f, 0f, 0f));
            material.SetShaderParameter("mask_scale", 1.0f);
            material.SetShaderParameter("mesh_offset", Vector2.Zero);

            if (tex != null)
                material.SetShaderParameter("tex_main", tex);

            int mc = maskCounts[i];
            // A masked drawable is pointed at its group's viewport texture; if the group has no
            // texture, the defaults above stay.
            if (mc > 0)
            {
                int groupIdx = _drawableMaskGroupIndex[i];
                if (groupIdx >= 0 && groupIdx < _maskGroups.Count)
                {
                    var group = _maskGroups[groupIdx];
                    if (group.Texture != null)
                    {
                        material.SetShaderParameter("tex_mask", group.Texture);
                        material.SetShaderParameter("channel", _drawableMaskChannel[i]);
                        material.SetShaderParameter("mask_scale", 1.0f);
                        material.SetShaderParameter("mesh_offset", new Vector2(group.OffsetX, group.OffsetY));
                    }
                }
            }

            meshInstance.Material = material;
            if (tex == null) GameLogger.Log("LIVE2D", $"BuildModel: drawable[{i}] texture MISSING (texIndex={texIdx})", LogLevel.Warning);
            // Initial visibility comes from the IsVisible bit; after this, UpdateModel changes it
            // only when VisibilityDidChange is set.
            meshInstance.Visible = (dynamicFlags[i] & CubismCoreBindings.IsVisible) != 0;
            _parentNode.AddChild(meshInstance);
            GameLogger.Log("LIVE2D", $"BuildModel: drawable[{i}] materialSet={meshInstance.Material != null} visible={meshInstance.Visible} parent={meshInstance.GetParent()?.Name}", LogLevel.Info);
            _meshInstances[i] = meshInstance;
            _materials[i] = material;
        }
        GameLogger.Log("LIVE2D", $"BuildModel DONE: meshes created", LogLevel.Info);
    }

    /// <summary>
    /// Returns the merged local AABB of all built meshes, or default when nothing has been built or
    /// no mesh exists.
    /// </summary>
    public Aabb GetContentBounds()
    {
        if (_meshInstances == null) return default;
        var combined = new Aabb();
        // The first mesh's box replaces the empty start value, so the origin is not merged into
        // the result.
        bool first = true;
        foreach (var mi in _meshInstances)
        {
            if (mi?.Mesh == null) continue;
            var a = mi.Mesh.GetAabb();
            if (first) { combined = a; first = false; }
            else combined = combined.Merge(a);
        }
        return combined;
    }

    /// <summary>
    /// Group drawables by identical mask index sets.
    /// </summary>
    private unsafe void BuildMaskGroups(CubismNativeModel model, int* maskCounts)
    {
        _maskGroups.Clear();
        _drawableMaskGroupIndex = new int[model.DrawableCount];
        _drawableMaskChannel = new Godot.Color[model.DrawableCount];
        // -1 marks a drawable with no masks until the loop assigns a group.
        for (int i = 0; i < model.DrawableCount; i++) _drawableMaskGroupIndex[i] = -1;

        int** masksPtr = model.GetMasks();
        int drawableCount = model.DrawableCount;

        Dictionary<string, int> groupDict = new Dictionary<string, int>();

        for (int i = 0; i < drawableCount; i++)
        {
            int mc = maskCounts[i];
            if (mc == 0) continue;

            int* maskPtr = masksPtr[i];
            int[] cur = new int[mc];
            for (int m = 0; m < mc; m++) cur[m] = maskPtr[m];
            Array.Sort(cur);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int m = 0; m < mc; m++) { if (m > 0) sb.Append(','); sb.Append(cur[m]); }
            string key = sb.ToString();

            int groupIdx;
            if (!groupDict.TryGetValue(key, out groupIdx))
            {
                groupIdx = _maskGroups.Count;
                groupDict[key] = groupIdx;
                List<int> unique = new List<int>();
                // Duplicates are dropped so every mask has one slot. Because cur is sorted, the
                // slots stay in ascending index order.
                for (int m = 0; m < mc; m++) if (!unique.Contains(cur[m])) unique.Add(cur[m]);
                _maskGroups.Add(new MaskGroupData { MaskDrawableIndices = unique.ToArray() });
            }
            _drawableMaskGroupIndex[i] = groupIdx;

            // Per-drawable channel assignment
            int[] gm = _maskGroups[groupIdx].MaskDrawableIndices;
            float r = 0, g = 0, b = 0, a = 0;
            // Only slots 0 to 3 set a component; a mask at slot 4 or higher sets nothing in this
            // selector.
            for (int m = 0; m < mc; m++)
            {
                int idx = Array.IndexOf(gm, cur[m]);
                if (idx >= 0) { switch (idx) { case 0: r = 1; break; case 1: g = 1; break; case 2: b = 1; break; case 3: a = 1; break; } }
            }
            _drawableMaskChannel[i] = new Godot.Color(r, g, b, a);
        }
    }

    /// <summary>
    /// Create SubViewports and internal MeshInstance2Ds for each mask group.
    /// </summary>
    private unsafe void SetupMaskViewports(CubismNativeModel model)
    {
        for (int g = 0; g < _maskGroups.Count; g++)
        {
            var group = _maskGroups[g];
            int[] maskIndices = group.MaskDrawableIndices;
            int mc = maskIndices.Length;

            float ppu = model.PixelsPerUnit;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

            for (int m = 0; m < mc; m++)
            {
                int di = maskIndices[m];
                // Invalid indices are skipped, and their MaskMeshes entries stay null below.
                if (di < 0 || di >= model.DrawableCount) continue;
                int vc = model.GetVertexCounts()[di];
                var vp = model.GetVertexPositions()[di];
                for (int v = 0; v < vc; v++)
                {
                    float px = vp[v].X * ppu;
                    float py = -vp[v].Y * ppu;
                    if (px < minX) minX = px;
                    if (py < minY) minY = py;
                    if (px > maxX) maxX = px;
                    if (py > maxY) maxY = py;
                }
            }

            float pad = 4f;
            // If no valid mask vertex was found, the span is negative and the side falls back to
            // 64.
            float rawSize = Math.Max(maxX - minX + pad * 2f, maxY - minY + pad * 2f);
            rawSize = Math.Max(rawSize, 64f);
            int vpSize = (int)Godot.Mathf.Ceil(rawSize);
            vpSize = NextPowerOfTwo(vpSize);

            var svp = new Godot.SubViewport { Size = new Godot.Vector2I(vpSize, vpSize) };
            svp.TransparentBg = true;
            // Redrawn every frame so the mask texture follows deformation without explicit update
            // calls.
            svp.RenderTargetUpdateMode = Godot.SubViewport.UpdateMode.Always;
            _parentNode.AddChild(svp);

            group.Viewport = svp;
            group.Texture = svp.GetTexture();
            group.ViewportSize = vpSize;
            group.OffsetX = minX - pad;
            group.OffsetY = minY - pad;
            group.MaskMeshes = new Godot.MeshInstance2D[mc];
            group.MaskArrayMeshes = new Godot.ArrayMesh[mc];

            for (int m = 0; m < mc; m++)
            {
                int di = maskIndices[m];
                if (di < 0 || di >= model.DrawableCount) continue;
                var mi2d = new Godot.MeshInstance2D();
                svp.AddChild(mi2d);
                group.MaskMeshes[m] = mi2d;
                // Slot m is the position in MaskDrawableIndices, which matches the channel
                // component that BuildMaskGroups assigned to that mask.
                group.MaskArrayMeshes[m] = BuildMaskArrayMesh(di, model, mi2d, m, group.OffsetX, group.OffsetY);
            }

            // Writes the struct copy back; without it, the viewport and offsets would be lost.
            _maskGroups[g] = group;
        }
    }

    /// <summary>
    /// Builds a mask mesh in viewport-local pixels (the pixel position minus the group offset) and
    /// attaches it to mi2d with the mask shader, which writes the given channel. It returns null
    /// for zero counts, leaving mi2d meshless. If the mask shader is not resolved, the mesh is
    /// still returned but mi2d has no material.
    /// </summary>
    private unsafe ArrayMesh BuildMaskArrayMesh(int drawableIndex, CubismNativeModel model, Godot.MeshInstance2D mi2d, int channelSlot, float offsetX, float offsetY)
    {
        int vc = model.GetVertexCounts()[drawableIndex];
        int ic = model.GetIndexCounts()[drawableIndex];
        if (vc == 0 || ic == 0) return null;

        var arrayMesh = new Godot.ArrayMesh();
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Godot.Mesh.ArrayType.Max);

        var verts = new Godot.Vector2[vc];
        var uvsArr = new Godot.Vector2[vc];
        var indicesArr = new int[ic];

        var vPosPtr = model.GetVertexPositions()[drawableIndex];
        var vUvPtr = model.GetVertexUvs()[drawableIndex];
        var indexPtr = model.GetIndices()[drawableIndex];

        float ppu = model.PixelsPerUnit;
        for (int v = 0; v < vc; v++)
        {
            verts[v] = new Vector2(vPosPtr[v].X * ppu - offsetX, -vPosPtr[v].Y * ppu - offsetY);
            uvsArr[v] = new Vector2(vUvPtr[v].X, 1.0f - vUvPtr[v].Y);
        }
        for (int idx = 0; idx < ic; idx++) indicesArr[idx] = indexPtr[idx];

        arrays[(int)Godot.Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Godot.Mesh.ArrayType.TexUV] = uvsArr;
        arrays[(int)Godot.Mesh.ArrayType.Index] = indicesArr;
        arrayMesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays);

        int texIdx = model.GetTextureIndices()[drawableIndex];
        Godot.ImageTexture maskTex = (texIdx >= 0 && texIdx < model.Textures.Length) ? model.Textures[texIdx] : null;

        mi2d.Mesh = arrayMesh;

        var mShader = ResolveShader("2d_cubism_mask");
        if (mShader == null) return arrayMesh;

        var mMat = new Godot.ShaderMaterial { Shader = mShader };
        mMat.SetShaderParameter("channel", ChannelFromSlot(channelSlot));
        if (maskTex != null) mMat.SetShaderParameter("tex_main", maskTex);
        mi2d.Material = mMat;
        return arrayMesh;
    }


    /// <summary>
    /// Slots 0 to 2 select r, g and b; any other slot, including 4 and higher, selects alpha.
    /// </summary>
    private static Godot.Color ChannelFromSlot(int slot) => slot switch
    {
        0 => new Godot.Color(1f, 0f, 0f, 0f),
        1 => new Godot.Color(0f, 1f, 0f, 0f),
        2 => new Godot.Color(0f, 0f, 1f, 0f),
        _ => new Godot.Color(0f, 0f, 0f, 1f)
    };

    /// <summary>
    /// Pushes the model's current state into the nodes built by BuildModel and does nothing before
    /// that. Both the drawable loop and UpdateMaskGroups read the DidChange bits, so
    /// ResetDynamicFlags must come last; each call then sees the changes made since the previous
    /// reset.
    /// </summary>
    public unsafe void UpdateModel()
    {
        if (_model == null || _meshInstances == null) return;

        byte* dynamicFlags = _model.GetDynamicFlags();
        float* opacities = _model.GetOpacities();
        int* renderOrders = _model.GetRenderOrders();
        CubismCoreBindings.csmVector4* mulColors = _model.GetMultiplyColors();
        CubismCoreBindings.csmVector4* scrColors = _model.GetScreenColors();

        int drawableCount = _model.DrawableCount;

        for (int i = 0; i < drawableCount; i++)
        {
            var meshInstance = _meshInstances[i];
            if (meshInstance == null) continue;
            var material = _materials[i];
            byte flags = dynamicFlags[i];

            // Bit 2: visibility changed, bit 1: is visible
            if ((flags & CubismCoreBindings.VisibilityDidChange) != 0)
                meshInstance.Visible = (flags & CubismCoreBindings.IsVisible) != 0;

            // Rewritten every call, because render order can change between updates.
            meshInstance.ZIndex = renderOrders[i];

            if (material != null)
            {
                // Multiply and screen colors are pushed on every call, whatever the flags say.
                var mc = mulColors[i];
                material.SetShaderParameter("color_multiply", new Godot.Color(mc.X, mc.Y, mc.Z, mc.W));
                var sc = scrColors[i];
                material.SetShaderParameter("color_screen", new Godot.Color(sc.X, sc.Y, sc.Z, sc.W));

                // Only update color_base when opacity changes.
                if ((flags & CubismCoreBindings.OpacityDidChange) != 0)
                    material.SetShaderParameter("color_base", new Godot.Color(1f, 1f, 1f, opacities[i]));
            }

            // Only drawables flagged as moved get new vertex data. The upload writes over the
            // surface built in BuildModel, which has the same vertex count.
            if ((flags & CubismCoreBindings.VertexPositionsDidChange) != 0)
            {
                var arrayMesh = meshInstance.Mesh as Godot.ArrayMesh;
                if (arrayMesh != null) UpdateMeshVertices(i, arrayMesh);
            }
        }

        // Update mask groups (viewports + internal vertices)
        UpdateMaskGroups(dynamicFlags, drawableCount);

        _model.ResetDynamicFlags();
    }

    /// <summary>
    /// Update mask group viewports and internal mask meshes.
    /// Recomputes the group bounds and updates internal mesh positions when vertices or bounds changed.
    /// </summary>
    private unsafe void UpdateMaskGroups(byte* dynamicFlags, int dc)
    {
        if (_maskGroups.Count == 0) return;

        int* vertexCounts = _model.GetVertexCounts();
        CubismCoreBindings.csmVector2** positions = _model.GetVertexPositions();

        float ppu = _model.PixelsPerUnit;

        for (int g = 0; g < _maskGroups.Count; g++)
        {
            var group = _maskGroups[g];
            var maskIndices = group.MaskDrawableIndices;
            if (maskIndices == null || maskIndices.Length == 0) continue;

            // Compute combined bounds for all mask drawables
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            bool hasVerts = false;
            for (int m = 0; m < maskIndices.Length; m++)
            {
                int di = maskIndices[m];
                if (di < 0 || di >= dc) continue;
                int vc = vertexCounts[di];
                var vp = positions[di];
                for (int v = 0; v < vc; v++)
                {
                    float px = vp[v].X * ppu;
                    float py = -vp[v].Y * ppu;
                    if (px < minX) minX = px;
                    if (py < minY) minY = py;
                    if (px > maxX) maxX = px;
                    if (py > maxY) maxY = py;
                    hasVerts = true;
                }
            }
            // A group with no vertices keeps its previous size and offset.
            if (!hasVerts) continue;

            float pad = 4f;
            float newOffsetX = minX - pad;
            float newOffsetY = minY - pad;
            float sizeX = Math.Max(maxX - minX + pad * 2f, maxY - minY + pad * 2f);
            sizeX = Math.Max(sizeX, 64f);
            int newVpSize = NextPowerOfTwo((int)Godot.Mathf.Ceil(sizeX));

            // Exact float comparison, so any shift of the mask bounds counts as a change and
            // rewrites every mask mesh in the group.
            bool boundsChanged = newOffsetX != group.OffsetX || newOffsetY != group.OffsetY;
            bool sizeChanged = newVpSize != group.ViewportSize;

            if (sizeChanged)
            {
                group.ViewportSize = newVpSize;
                group.Viewport.Size = new Godot.Vector2I(newVpSize, newVpSize);
            }
            if (boundsChanged)
            {
                group.OffsetX = newOffsetX;
                group.OffsetY = newOffsetY;
            }

            // Written back before UpdateMaskMeshVertices reads the group from the list, so that
            // method sees the new offset.
            _maskGroups[g] = group;

            // Update each mask drawable's mesh inside this viewport
            for (int m = 0; m < maskIndices.Length; m++)
            {
                int di = maskIndices[m];
                if (di < 0 || di >= dc) continue;
                bool drawableChanged = (dynamicFlags[di] & CubismCoreBindings.VertexPositionsDidChange) != 0;
                if (!drawableChanged && !boundsChanged) continue;

                UpdateMaskMeshVertices(di, group.MaskArrayMeshes[m], g);
            }

            // Update mesh_offset on all materials that reference this group
            if (boundsChanged || sizeChanged)
            {
                for (int i = 0; i < dc; i++)
                {
                    // Guards against a lookup array that is missing or shorter than the drawable
                    // count.
                    if (_drawableMaskGroupIndex == null || i >= _drawableMaskGroupIndex.Length) break;
                    if (_drawableMaskGroupIndex[i] != g) continue;
                    var mat = _materials[i];
                    if (mat != null)
                        mat.SetShaderParameter("mesh_offset", new Godot.Vector2(group.OffsetX, group.OffsetY));
                }
            }
        }
    }

    /// <summary>
    /// Packs each position as two little-endian float32 values, 8 bytes per vertex, and overwrites
    /// surface 0's vertex region from byte 0. This layout matches a position stream built from a
    /// Vector2 array. CustomAabb is reset to the deformed extents so bounds follow the new shape.
    /// </summary>
    private unsafe void UpdateMeshVertices(int drawableIndex, Godot.ArrayMesh mesh)
    {
        if (mesh == null) return;
        int vc = _model.GetVertexCounts()[drawableIndex];
        var vPos = _model.GetVertexPositions()[drawableIndex];
        float ppu = _model.PixelsPerUnit;

        int stride = 8; // Vector2 = 2 * float32 = 8 bytes
        byte[] bytes = new byte[vc * stride];
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int v = 0; v < vc; v++)
        {
            float px = vPos[v].X * ppu;
            float py = -vPos[v].Y * ppu;
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(v * stride), px);
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(v * stride + 4), py);
            if (px < minX) minX = px;
            if (py < minY) minY = py;
            if (px > maxX) maxX = px;
            if (py > maxY) maxY = py;
        }
        mesh.SurfaceUpdateVertexRegion(0, 0, bytes);
        mesh.CustomAabb = new Godot.Aabb(new Godot.Vector3(minX, minY, 0), new Godot.Vector3(maxX - minX, maxY - minY, 0));
    }

    /// <summary>
    /// Same upload as UpdateMeshVertices, but positions are made relative to the group's current
    /// offset so they stay inside its viewport. It returns early for a null mesh, such as one from
    /// a drawable with zero counts.
    /// </summary>
    private unsafe void UpdateMaskMeshVertices(int drawableIndex, Godot.ArrayMesh mesh, int groupIndex)
    {
        if (mesh == null || groupIndex < 0 || groupIndex >= _maskGroups.Count) return;
        var group = _maskGroups[groupIndex];
        float offsetX = group.OffsetX;
        float offsetY = group.OffsetY;
        float ppu = _model.PixelsPerUnit;

        int vc = _model.GetVertexCounts()[drawableIndex];
        var vPos = _model.GetVertexPositions()[drawableIndex];

        int stride = 8;
        byte[] bytes = new byte[vc * stride];
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int v = 0; v < vc; v++)
        {
            float px = vPos[v].X * ppu - offsetX;
            float py = -vPos[v].Y * ppu - offsetY;
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(v * stride), px);
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(v * stride + 4), py);
            if (px < minX) minX = px;
            if (py < minY) minY = py;
            if (px > maxX) maxX = px;
            if (py > maxY) maxY = py;
        }
        mesh.SurfaceUpdateVertexRegion(0, 0, bytes);
        mesh.CustomAabb = new Godot.Aabb(new Godot.Vector3(minX, minY, 0), new Godot.Vector3(maxX - minX, maxY - minY, 0));
    }

    /// <summary>
    /// Queues nodes for freeing rather than freeing them now. Mask MeshInstance2Ds are children of
    /// their viewport, so they go with it.
    /// </summary>
    private void ClearMeshes()
    {
        if (_meshInstances != null)
        {
            foreach (var mi in _meshInstances)
                mi?.QueueFree();
        }
        _meshInstances = null;
        _materials = null;
        _drawableMaskGroupIndex = null;
        _drawableMaskChannel = null;
        foreach (var group in _maskGroups)
            group.Viewport?.QueueFree();
        _maskGroups.Clear();
    }

    /// <summary>
    /// Additive is checked before multiplicative, so a drawable with both flags gets the add
    /// shader. A masked, inverted, additive drawable resolves "2d_cubism_mask_add_inv".
    /// </summary>
    private unsafe Godot.Shader ResolveShaderForDrawable(int drawableIndex, byte* constantFlags, int* maskCounts)
    {
        byte flags = constantFlags[drawableIndex];
        bool hasMask = maskCounts[drawableIndex] > 0;
        bool isInverted = (flags & CubismCoreBindings.IsInvertedMask) != 0;
        bool isAdd = (flags & CubismCoreBindings.BlendAdditive) != 0;
        bool isMul = (flags & CubismCoreBindings.BlendMultiplicative) != 0;

        string name;
        if (!hasMask)
            name = isAdd ? "2d_cubism_norm_add" : isMul ? "2d_cubism_norm_mul" : "2d_cubism_norm_mix";
        else if (!isInverted)
            name = isAdd ? "2d_cubism_mask_add" : isMul ? "2d_cubism_mask_mul" : "2d_cubism_mask_mix";
        else
            name = isAdd ? "2d_cubism_mask_add_inv" : isMul ? "2d_cubism_mask_mul_inv" : "2d_cubism_mask_mix_inv";

        return ResolveShader(name);
    }

    /// <summary>
    /// Returns null when there is no mod manager, no ShaderResolver, or no shader for the name. An
    /// exception is logged and swallowed, and also yields null.
    /// </summary>
    private static Godot.Shader ResolveShader(string name)
    {
        try
        {
            var resolver = ModManager.Instance?.GetResolver<ShaderResolver>();
            var shader = resolver?.Resolve(name);
            if (shader != null) { GameLogger.Log("LIVE2D", $"ResolveShader: '{name}' OK", LogLevel.Info); return shader; }
        }
        catch (Exception ex)
        {
            GameLogger.Log("LIVE2D", $"ResolveShader: '{name}' threw {ex.Message}", LogLevel.Error);
        }
        GameLogger.Log("LIVE2D", $"ResolveShader: '{name}' FAILED", LogLevel.Error);
        return null;
    }

    /// <summary>
    /// Smears the highest set bit of v-1 downward, then adds one. For example, 308 gives 307, then
    /// 511, then 512. An exact power such as 512 maps to itself, and any v of 0 or less gives 1.
    /// </summary>
    private static int NextPowerOfTwo(int v)
    {
        if (v <= 0) return 1;
        v--;
        v |= v >> 1; v |= v >> 2; v |= v >> 4;
        v |= v >> 8; v |= v >> 16;
        return v + 1;
    }

    /// <summary>
    /// A value type: reading a group from _maskGroups yields a copy, so edits must be stored back
    /// by index.
    /// </summary>
    private struct MaskGroupData
    {
        public Godot.SubViewport Viewport;
        public Godot.ViewportTexture Texture;
        public int[] MaskDrawableIndices;
        public Godot.MeshInstance2D[] MaskMeshes;
        public Godot.ArrayMesh[] MaskArrayMeshes;
        /// <summary>
        /// Side length in pixels of the square mask viewport.
        /// </summary>
        public int ViewportSize;
        /// <summary>
        /// The pixel-space top-left corner the viewport covers. It is subtracted from mask vertices
        /// and passed to drawables as mesh_offset.
        /// </summary>
        public float OffsetX;
        public float OffsetY;
    }
}
