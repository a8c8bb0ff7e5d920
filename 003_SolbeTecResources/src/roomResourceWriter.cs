/*
 * Writes room resources so that a tile layer's tile data array comes out as a grid, one row per
 * line. When an array opens under a path naming tile data, the writer follows the layers indices
 * in the JSON path to the matching tile layer. It then reads that layer's width and turns
 * formatting off. Each value delimiter afterwards counts elements and writes a newline after every
 * full row. Closing the array restores the saved formatting and stops the counting.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SolbeTec.Resources
{
    public class RoomResourceWriter : ResourceWriter
    {
        private int mTileSerialiseDataWidth = 0;
        private int mTileSerialiseDataIndex = -1;
        /// <summary>
        /// Formatting in use before a tile data array was started.
        /// </summary>
        private Formatting mPreviousFormatting = Formatting.None;

        public RoomResourceWriter(ResourceBase _resource, TextWriter _textWriter) 
            : base(_resource, _textWriter)
        {
        }

        public override void WriteStartArray()
        {
            base.WriteStartArray();
            // Path is the JSON path of the array just opened, for example
            // "layers[2].layers[0].tiles.TileSerialiseData".
            if ( Path.Contains("TileSerialiseData") ||
                 Path.Contains("TileCompressedData") )
            {
                List<string> path = Path.Split('.').ToList();
                GMRLayer layer = null; 
                GMRoom room = resource as GMRoom;
                // Each leading "layers[n]" segment goes one level deeper, first into room.layers
                // and then into the current layer's nested layers, and an out-of-range index
                // leaves the layer unchanged. For "layers[2].layers[0].tiles..." this picks
                // room.layers[2].layers[0] and stops at "tiles".
                while ( path.Count > 0 && path[0].StartsWith("layers") )
                {
                    int indexPos = path[0].IndexOf('[') + 1;
                    // indexLen is positive only when both brackets exist with text between them. A
                    // segment without '[' gives indexPos 0 and indexLen -1, so it is skipped.
                    int indexLen = path[0].IndexOf(']') - indexPos;
                    if ( indexLen > 0 )
                    {
                        string indexStr = path[0].Substring(indexPos, indexLen);
                        int index = -1;
                        if ( int.TryParse(indexStr, out index) )
                        {
                            if ( layer != null )
                            {
                                if ( index < layer.layers.Count )
                                    layer = layer.layers[index];
                            }
                            else
                            {
                                if (index < room.layers.Count)
                                    layer = room.layers[index];
                            }
                        }
                    }
                    path.RemoveAt(0);
                }

                GMRTileLayer tileLayer = layer as GMRTileLayer;

                // Only tile layers switch to row mode; any other array keeps the base formatting.
                if (tileLayer != null)
                {
                    mTileSerialiseDataIndex = 0;
                    mTileSerialiseDataWidth = tileLayer.tiles.Width;
                    mPreviousFormatting = Formatting;
                    Formatting = Formatting.None;
                    // With formatting off, this newline puts the first row on its own line.
                    this.WriteRaw(Environment.NewLine);
                }
            }
        }


        protected override void WriteValueDelimiter()
        {
            base.WriteValueDelimiter();
            // One delimiter is written per element, including the trailing one at the array end.
            // With width 3, the third delimiter writes a newline and resets the count to 0.
            if ( -1 != mTileSerialiseDataIndex )
            {
                mTileSerialiseDataIndex += 1;
                if ( mTileSerialiseDataIndex == mTileSerialiseDataWidth )
                {
                    this.WriteRaw(Environment.NewLine);
                    mTileSerialiseDataIndex = 0;
                }
            }
        }

        public override void WriteEndArray()
        {
            // The base call writes the trailing delimiter, which can end the last row with a
            // newline, and pops the formatting; in row mode that value is then replaced by the one
            // saved when row mode began.
            base.WriteEndArray();
            if ( -1 != mTileSerialiseDataIndex )
                Formatting = mPreviousFormatting;
            // The counter is cleared at the end of every array, so values written after it are not
            // counted.
            mTileSerialiseDataIndex = -1;
        }
    }
}
