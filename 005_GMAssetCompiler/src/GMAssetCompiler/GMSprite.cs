/*
 * Wraps one sprite from the project model for the compiler: the constructor copies its size,
 * origin and 3D flag, turns its texture group into an index, and builds the path of the sprite's
 * .yy file and of one PNG per frame under the project's sprites folder.
 */
using System.Collections.Generic;
using System.IO;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>A sprite as the compiler sees it: size, origin, frames and texture groups.</summary>
    public sealed class GMSprite : GMResource
    {
        /// <summary>The sprite's number in the game (its position among the sprites).</summary>
        public int Index { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int XOrig { get; set; }
        public int YOrig { get; set; }
        public bool For3D { get; set; }
        public bool SpriteNoExport { get; set; }
        public string SourceFileName { get; set; }
        public List<int> TextureGroups { get; private set; } = new List<int>();
        public List<string> ImageFileNames { get; private set; } = new List<string>();

        /// <summary>
        /// _id.resource must be a project sprite, because the as-cast gives null otherwise and
        /// reading its name then throws. For a sprite Ship with frames f1 and f2, the image paths
        /// are ProjectDir/sprites/Ship/f1.png and ProjectDir/sprites/Ship/f2.png.
        /// </summary>
        public GMSprite(GMAssets _a, IdReference _id, int _index)
        {
            IdRef = _id;
            Index = _index;
            SolbeTec.Resources.GMSprite sprite = _id.resource as SolbeTec.Resources.GMSprite;
            Name = sprite.name;
            Width = sprite.width;
            Height = sprite.height;
            XOrig = sprite.xorigin;
            YOrig = sprite.yorigin;
            For3D = sprite.For3D;
            TextureGroups.Add(GMAssets.FindIndexByIdRef(GMAssets.RefOf(sprite.textureGroupId), _a.TextureGroupsByIdRef));
            SourceFileName = Path.Combine(_a.ProjectDir, "sprites", Name, Name + ".yy");
            foreach (SolbeTec.Resources.GMSpriteFrame frame in sprite.frames)
                ImageFileNames.Add(Path.Combine(_a.ProjectDir, "sprites", Name, frame.name + ".png"));
        }
    }
}
