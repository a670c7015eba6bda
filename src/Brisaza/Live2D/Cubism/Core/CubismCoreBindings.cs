/*
 * Declares the P/Invoke entry points and flag bits for the native Cubism Core library, which does
 * all the model work while C# only passes handles and reads or writes raw arrays. A caller aligns
 * the moc bytes to AlignofMoc, may check them with csmHasMocConsistency, revives them with
 * csmReviveMocInPlace, gets a size from csmGetSizeofModel, aligns a block of that size to
 * AlignofModel and passes it to csmInitializeModelInPlace. Both returned handles live inside the
 * caller's memory, which must stay allocated and unmoved while they are in use. Each frame, values
 * are written through csmGetParameterValues, csmUpdateModel recomputes the drawables, and
 * csmResetDrawableDynamicFlags clears the change bits afterward.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Brisaza.Live2D.Cubism.Core {
	/// <summary>
	/// Constant flags and dynamic flags come from two different byte arrays, one byte per drawable,
	/// and their bit values overlap. IsVisible and BlendAdditive are both 0x01, so each must be
	/// tested against its own array, as in (dynamicFlags[i] &amp; IsVisible) != 0. For example, a
	/// dynamic byte of 0x21 means visible with changed vertex positions, while a constant byte of
	/// 0x05 means additive blending on a double-sided drawable. Pointer-to-pointer results are
	/// indexed by drawable first. Their inner lengths come from csmGetDrawableVertexCounts,
	/// csmGetDrawableIndexCounts and csmGetDrawableMaskCounts. The caller must keep the delegate
	/// passed to csmSetLogFunction referenced, because native code goes on calling it.
	/// </summary>
	public static class CubismCoreBindings {
		/// <summary>
		/// Name of the Core dynamic library.
		/// </summary>
		public const string DllName = "Live2DCubismCore";

		#region

		/// <summary>
		/// Alignment of Moc data.
		/// </summary>
		public const int AlignofMoc = 64;

		/// <summary>
		/// Alignment of Model data.
		/// </summary>
		public const int AlignofModel = 16;

		/// <summary>
		/// “IsBlendAdditive: true, IsBlendMultiplicative: false”.
		/// </summary>
		public const byte BlendAdditive = 0x01;

		/// <summary>
		/// “IsBlendAdditive: false, IsBlendMultiplicative: true”.
		/// </summary>
		public const byte BlendMultiplicative = 0x02;

		/// <summary>
		/// Constant flag bit: is the drawable double-sided?
		/// </summary>
		public const byte IsDoubleSided = 0x04;

		/// <summary>
		/// Constant flag bit: is the drawable inverted when used as a mask?
		/// </summary>
		public const byte IsInvertedMask = 0x08;

		/// <summary>
		/// Dynamic flag bit: is the drawable visible?
		/// </summary>
		public const byte IsVisible = 0x01;

		/// <summary>
		/// Dynamic flag bit: did the visibility change this frame?
		/// </summary>
		public const byte VisibilityDidChange = 0x02;

		/// <summary>
		/// Dynamic flag bit: did the opacity change this frame?
		/// </summary>
		public const byte OpacityDidChange = 0x04;

		/// <summary>
		/// Dynamic flag bit: did the draw order change this frame?
		/// </summary>
		public const byte DrawOrderDidChange = 0x08;

		/// <summary>
		/// Dynamic flag bit: did the render order change this frame?
		/// </summary>
		public const byte RenderOrderDidChange = 0x10;

		/// <summary>
		/// Dynamic flag bit: did the vertex positions change this frame?
		/// </summary>
		public const byte VertexPositionsDidChange = 0x20;

		/// <summary>
		/// Dynamic flag bit: did the blend multiply and/or screen color change this frame?
		/// </summary>
		public const byte BlendColorDidChange = 0x40;

		#endregion

		#region

		/// <summary>
		/// Live2D Cubism Core version.
		/// </summary>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern uint csmGetVersion();

		/// <summary>
		/// Revives a MOC from given raw memory.
		/// </summary>
		/// <param name="address">Aligned address of MOC.</param>
		/// <param name="size">Size of raw MOC data.</param>
		/// <returns>Revived MOC.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern nint csmReviveMocInPlace(void* address, UInt32 size);

		/// <summary>
		/// Log callback used by the Core.
		/// </summary>
		/// <param name="messagePtr">Pointer to the log message.</param>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void CsmLogDelegate(nint messagePtr);
		/// <summary>
		/// Specifies the logging function.
		/// </summary>
		/// <param name="logFunction">Log function to be used in the Core.</param>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern void csmSetLogFunction(CsmLogDelegate logFunction);

		/// <summary>
		/// Retrieves the amount of memory required to instantiate a model.
		/// </summary>
		/// <param name="moc">MOC (data) model will be instantiate out of.</param>
		/// <returns>The size of memory block needed to instantiate the model. </returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern UInt32 csmGetSizeofModel(nint moc);

		/// <summary>
		/// Instantiates a model.
		/// </summary>
		/// <param name="moc">MOC (data) model will be instantiate out of.</param>
		/// <param name="address">Address of memory block allocated for model instance.</param>
		/// <param name="size">Size of the allocated memory.</param>
		/// <returns>A valid model instance that uses the provided memory block or <c>NULL</c> in cases of errors.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern nint csmInitializeModelInPlace(nint moc, void* address, UInt32 size);

		/// <summary>
		/// Updates the dynamic values for given model.
		/// </summary>
		/// <param name="model">Model the values should be updated of.</param>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern void csmUpdateModel(nint model);

		/// <summary>
		/// Position vector used in this API.
		/// </summary>
		public struct csmVector2 {
			/// <summary>
			/// X coordinate.
			/// </summary>
			public float X;

			/// <summary>
			/// Y coordinate.
			/// </summary>
			public float Y;
		}

		/// <summary>
		/// Reads information useful for model placement in a canvas.
		/// </summary>
		/// <param name="model">Model to query canvas information from.</param>
		/// <param name="outSizeInPixels">Canvas size in pixels.</param>
		/// <param name="outOriginInPixels">Canvas origin in pixels.</param>
		/// <param name="outPixelsPerUnit">Canvas linear scale factor.</param>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern void csmReadCanvasInfo(nint model, csmVector2 *outSizeInPixels, csmVector2 *outOriginInPixels, float *outPixelsPerUnit);

		/// <summary>
		/// Gets the amount of parameters.
		/// </summary>
		/// <param name="model">Model to query parameter count from.</param>
		/// <returns>Amount of parameters.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern int csmGetParameterCount(nint model);

		/// <summary>
		/// Parameter IDs.
		/// </summary>
		/// <param name="model">Model to query parameter IDs from.</param>
		/// <returns>Needs to be interpreted as <c>char**</c>.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern nint csmGetParameterIds(nint model);

		/// <summary>
		/// Values of parameters.
		/// </summary>
		/// <param name="model">Model to query parameter values from.</param>
		/// <returns>Value array of parameters.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern float* csmGetParameterValues(nint model);

		/// <summary>
		/// Minimum values of parameters.
		/// </summary>
		/// <param name="model">Model to query parameter minimum values from.</param>
		/// <returns>Value array of parameters.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern float* csmGetParameterMinimumValues(nint model);

		/// <summary>
		/// Maximum values of parameters.
		/// </summary>
		/// <param name="model">Model to query parameter maximum values from.</param>
		/// <returns>Value array of parameters.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern float* csmGetParameterMaximumValues(nint model);

		/// <summary>
		/// Default values of parameters.
		/// </summary>
		/// <param name="model">Model to query parameter default values from.</param>
		/// <returns>Value array of parameters.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern float* csmGetParameterDefaultValues(nint model);

		/// <summary>
		/// Gets amount of drawables.
		/// </summary>
		/// <param name="model">Model to query drawable count from.</param>
		/// <returns>Amount of drawables.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern Int32 csmGetDrawableCount(nint model);

		/// <summary>
		/// Constant drawable flags.
		/// </summary>
		/// <param name="model">Model to query drawable flags from.</param>
		/// <returns>Array of constant flags.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern byte* csmGetDrawableConstantFlags(nint model);

		/// <summary>
		/// Dynamic drawable flags.
		/// </summary>
		/// <param name="model">Model to query drawable flags from.</param>
		/// <returns>Array of dynamic flags.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern byte* csmGetDrawableDynamicFlags(nint model);

		/// <summary>
		/// Drawable texture indices.
		/// </summary>
		/// <param name="model">Model to query texture indices of drawables from.</param>
		/// <returns>Array of texture indices.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern Int32* csmGetDrawableTextureIndices(nint model);

		/// <summary>
		/// Drawable vertex counts.
		/// </summary>
		/// <param name="model">Model to query drawable vertex counts from.</param>
		/// <returns>Array of vertex counts.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern int* csmGetDrawableVertexCounts(nint model);

		/// <summary>
		/// Vertex positions of drawables.
		/// </summary>
		/// <param name="model">Model to query drawable vertex positions from.</param>
		/// <returns>Array of vertex positions.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern csmVector2** csmGetDrawableVertexPositions(nint model);

		/// <summary>
		/// Vertex texture coordinates of drawables.
		/// </summary>
		/// <param name="model">Model to query drawable vertex texture coordinates from.</param>
		/// <returns>Array of vertex texture coordinates (UVs).</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern csmVector2** csmGetDrawableVertexUvs(nint model);

		/// <summary>
		/// Drawable index counts.
		/// </summary>
		/// <param name="model">Model to query drawable index counts from.</param>
		/// <returns>Array of index counts.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern int* csmGetDrawableIndexCounts(nint model);

		/// <summary>
		/// Drawable indices.
		/// </summary>
		/// <param name="model">Model to query drawable indices from.</param>
		/// <returns>Array of indices.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern UInt16** csmGetDrawableIndices(nint model);

		/// <summary>
		/// Drawable opacities.
		/// </summary>
		/// <param name="model">Model to query drawable opacities from.</param>
		/// <returns>Array of opacities.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern float* csmGetDrawableOpacities(nint model);

		/// <summary>
		/// Drawable draw orders.
		/// </summary>
		/// <param name="model">Model to query drawable draw orders from.</param>
		/// <returns>Array of draw orders.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern int* csmGetDrawableDrawOrders(nint model);

		/// <summary>
		/// Drawable render orders.
		/// </summary>
		/// <param name="model">Model to query drawable render orders from.</param>
		/// <returns>Array of render orders.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern int* csmGetRenderOrders(nint model);

		/// <summary>
		/// Resets dynamic flags of all drawables.
		/// </summary>
		/// <param name="model">Model to reset drawable dynamic flags of.</param>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern void csmResetDrawableDynamicFlags(nint model);

		/// <summary>
		/// Drawable mask counts.
		/// </summary>
		/// <param name="model">Model to query drawable mask counts from.</param>
		/// <returns>Array of mask counts.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern int* csmGetDrawableMaskCounts(nint model);

		/// <summary>
		/// Masks of drawables.
		/// </summary>
		/// <param name="model">Model to query drawable masks from.</param>
		/// <returns>Array of mask lists.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern Int32** csmGetDrawableMasks(nint model);

		/// <summary>
		/// Multiply colors of drawables.
		/// </summary>
		/// <param name="model">Model to query drawables from.</param>
		/// <returns>Array of multiply colors.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern csmVector4* csmGetDrawableMultiplyColors(nint model);

		/// <summary>
		/// Screen colors of drawables.
		/// </summary>
		/// <param name="model">Model to query drawable screen colors from.</param>
		/// <returns>Array of screen colors.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern csmVector4* csmGetDrawableScreenColors(nint model);

		/// <summary>
		/// Four-component vector used in this API.
		/// </summary>
		public struct csmVector4 {
			/// <summary>
			/// The fields keep their declaration order with no padding, so each element is four
			/// consecutive floats. Pointer arithmetic on the arrays from
			/// csmGetDrawableMultiplyColors or csmGetDrawableScreenColors then lands on drawable i.
			/// Reordering these fields or adding any would misread native memory. X is the first
			/// component, at byte offset 0.
			/// </summary>
			public float X;
			/// <summary>
			/// Second component, at byte offset 4 of each element.
			/// </summary>
			public float Y;
			/// <summary>
			/// Third component, at byte offset 8 of each element.
			/// </summary>
			public float Z;
			/// <summary>
			/// Fourth component, at byte offset 12. An element is 16 bytes, so drawable i starts at
			/// byte 16 * i of the returned array.
			/// </summary>
			public float W;
		}

		/// <summary>
		/// Gets amount of parts.
		/// </summary>
		/// <param name="model">Model to query parts count from.</param>
		/// <returns>Amount of parts.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern int csmGetPartCount(nint model);

		/// <summary>
		/// Part IDs.
		/// </summary>
		/// <param name="model">Model to query part IDs from.</param>
		/// <returns>Needs to be interpreted as <c>char**</c>.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern nint csmGetPartIds(nint model);

		/// <summary>
		/// Part opacities.
		/// </summary>
		/// <param name="model">Model to query part opacities from.</param>
		/// <returns>Value array of part opacities.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern float* csmGetPartOpacities(nint model);

		#endregion

		#region

		/// <summary>
		/// Checks consistency of a MOC file.
		/// </summary>
		/// <param name="address">Pointer to the aligned MOC bytes.</param>
		/// <param name="size">Byte size of the MOC.</param>
		/// <returns>
		/// Non-zero if aligned to <see cref="AlignofMoc"/> before call, <strong>and</strong> the MOC has consistent bytes;
		/// otherwise zero.
		/// </returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern int csmHasMocConsistency(void* address, uint size);

		/// <summary>
		/// Gets the latest MOC file version this Core supports.
		/// </summary>
		/// <returns>MOC file version this Core supports.</returns>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static extern uint csmGetLatestMocVersion();

		/// <summary>
		/// Gets the Moc file version of the given Moc.
		/// </summary>
		/// <param name="address">Pointer to aligned MOC model.</param>
		/// <param name="size">Byte size of the MOC.</param>
		[DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
		public static unsafe extern uint csmGetMocVersion(void* address, uint size);

		#endregion
	}
}
