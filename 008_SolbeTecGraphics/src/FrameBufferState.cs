/*
 * Takes a snapshot of the viewport, the projection, world and view matrices, a clip-rectangle
 * stack and a matrix stack, and later writes that snapshot back to the renderer, the scene and the
 * caller. StoreCurrentState must run before RestoreState, and one snapshot can be restored more
 * than once because each restore hands the caller fresh copies rather than the stored objects.
 */
using System.Collections.Generic;

using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;

using Core.CoreOS.Graphics;

namespace SolbeTec.Graphics
{
    internal class FrameBufferState
    {
        private Matrix4 projectionMatrix;
        private Matrix4 modelMatrix;
        private Matrix4 viewMatrix;

        /// <summary>
        /// Scratch stack reused by CloneClipRectStack to reverse the order twice; it is empty again
        /// when each call returns.
        /// </summary>
        private readonly Stack<irect> ms_CopyStack = new Stack<irect>(128);
        public Stack<irect> ClipRectStack;

        public MatrixStack MatrixStack;

        public TextureRef RenderTarget;

        private int[] viewport = new int[4];

        internal void StoreCurrentState(MatrixStack _matrixStack, Stack<irect> _clipRectStack)
        {
            Renderer.GetViewport(out viewport[0], out viewport[1], out viewport[2], out viewport[3]);

            projectionMatrix = Scene.GetMatrix(eMatrix.projection);
            modelMatrix = Scene.GetMatrix(eMatrix.world);
            viewMatrix = Scene.GetMatrix(eMatrix.view);

            ClipRectStack = new Stack<irect>(_clipRectStack.Count);
            CloneClipRectStack(ref ClipRectStack, ref _clipRectStack);

            MatrixStack = (MatrixStack)_matrixStack.Clone();
        }

        internal void RestoreState(ref MatrixStack _matrixStack, ref Stack<irect> _clipRectStack)
        {
            Renderer.SetViewport(DesktopManager.Current.WindowDetails.Renderer, viewport[0], viewport[1], viewport[2], viewport[3]);

            Scene.SetMatrix(eMatrix.world, modelMatrix);
            Scene.SetMatrix(eMatrix.view, viewMatrix);
            Scene.SetMatrix(eMatrix.projection, projectionMatrix);

            CloneClipRectStack(ref _clipRectStack, ref ClipRectStack);

            _matrixStack = (MatrixStack)MatrixStack.Clone();
        }

        /// <summary>
        /// Pops source into the scratch stack, then pops that back, returning each original
        /// rectangle to source and a clone to dest, so both end in the same order. Example: source
        /// A over B over C gives scratch C over B over A, then source and dest both A over B over
        /// C.
        /// </summary>
        private void CloneClipRectStack(ref Stack<irect> _dest, ref Stack<irect> _source)
        {
            while (_source.Count > 0)
            {
                ms_CopyStack.Push(_source.Pop());
            }

            _dest.Clear();
            while (ms_CopyStack.Count > 0)
            {
                irect rect = ms_CopyStack.Pop();
                _source.Push(rect);
                _dest.Push(rect.Clone());
            }
        }
    }
}
