/*
 * Holds one range of VM bytecode as a tree of blocks, regroups flat sibling blocks into nested
 * loop, if/else, and-chain, switch/case and repeat structures, and prints that tree as JavaScript.
 * Each block reads its instructions from the shared static VMB buffer, so VMB must be set before
 * structuring, emitting or ToString. The ref flag of RecognizeStructures reports whether a pass
 * changed the tree, so a caller can run it again until nothing changes. EmitFunction then walks
 * the tree depth-first, and VM2JS carries the expression stack and the current loop end from one
 * block to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using App.ProjectFiles;
using FileTransfer;


namespace GMAssetCompiler.Output
{
	public sealed class VMCodeBlock
	{
		/// <summary>
		/// Each constructor takes this value as its Index and then increments it, so blocks made
		/// after a reset through ID get distinct indexes. The structuring code compares blocks by
		/// Index.
		/// </summary>
		private static int nextId;

		/// <summary>
		/// Shared by all blocks; offsets in every block are byte positions in this buffer.
		/// </summary>
		private static ByteBuffer vmBuffer;

		public long OffsetStart
		{
			get;
			set;
		}

		/// <summary>
		/// Inclusive end offset: the disassembly and decode loops run while the position is at or
		/// below it, so a one-word block has OffsetEnd equal to OffsetStart.
		/// </summary>
		public long OffsetEnd
		{
			get;
			set;
		}

		public int Index
		{
			get;
			private set;
		}

		/// <summary>
		/// The block this block's final branch leads to, or null when it has none;
		/// CollectBlocksInRange skips null targets.
		/// </summary>
		public VMCodeBlock TargetCodeBlock
		{
			get;
			set;
		}

		public List<VMCodeBlock> Children
		{
			get;
			set;
		}

		public eVMCodeBlockType Type
		{
			get;
			set;
		}

		/// <summary>
		/// Set on wrapper blocks whose ranges overlap the real blocks they hold, so EmitBlock and
		/// ToString print only the children and not the same instructions twice.
		/// </summary>
		public bool InhibitDisasm
		{
			get;
			set;
		}

		public static ByteBuffer VMB
		{
			get
			{
				return vmBuffer;
			}
			set
			{
				vmBuffer = value;
			}
		}

		public static int ID
		{
			get
			{
				return nextId;
			}
			set
			{
				nextId = value;
			}
		}

		public VMCodeBlock(long _start, long _end)
		{
			OffsetStart = _start;
			OffsetEnd = _end;
			Index = (ID++);
			TargetCodeBlock = null;
			Type = eVMCodeBlockType.eVMCBT_Normal;
			Children = new List<VMCodeBlock>();
			InhibitDisasm = false;
		}

		/// <summary>
		/// Range bounds are put in order, then treated as half-open [low, high); a block counts as
		/// inside when its start or its end falls in that span. The return value lists the distinct
		/// targets of inside blocks that are not themselves inside, that is, the exits from the
		/// range. Example: range 0x10 to 0x30, A at 0x10-0x1c targets a block at 0x40, B at
		/// 0x20-0x2c targets A; inRange is {A, B} and the result is {block at 0x40}.
		/// </summary>
		public List<VMCodeBlock> CollectBlocksInRange(List<VMCodeBlock> blocks, long from, long to, out List<VMCodeBlock> inRange)
		{
			List<VMCodeBlock> result = new List<VMCodeBlock>();
			long low = Math.Min(from, to);
			long high = Math.Max(from, to);
			inRange = new List<VMCodeBlock>();
			for (int i = 0; i < blocks.Count; i++)
			{
				VMCodeBlock v = blocks[i];
				if ((((v.OffsetStart >= low) && (v.OffsetStart < high)) || ((v.OffsetEnd >= low) && (v.OffsetEnd < high))))
				{
					inRange.Add(v);
				}
			}
			foreach (VMCodeBlock current in inRange)
			{
				if ((current.TargetCodeBlock != null) && ((!inRange.Contains(current.TargetCodeBlock)) && (!result.Contains(current.TargetCodeBlock))))
				{
					result.Add(current.TargetCodeBlock);
				}
			}
			return result;
		}

		/// <summary>
		/// Walks Children by index; a child that already has children is structured recursively,
		/// and a leaf is matched on its type. Matched blocks are moved out of this list into a new
		/// parent, so only blocks after slot i are taken in the loop and body cases.
		/// </summary>
		public void RecognizeStructures(ref bool changed)
		{
			int i = 0;
			while (i < Children.Count)
			{
				VMCodeBlock cb = Children[i];
				if (cb.Children.Count > 0)
				{
					cb.RecognizeStructures(ref changed);
				}
				else
				{
					switch (cb.Type)
					{
						case eVMCodeBlockType.eVMCBT_WhileBlock:
							{
								List<VMCodeBlock> loopBlocks = null;
								// Scans from the word after cb up to the start of cb's target,
								// which collects the loop body and its exits.
								List<VMCodeBlock> loopTargets = this.CollectBlocksInRange(Children, cb.OffsetEnd + 4L, cb.TargetCodeBlock.OffsetStart, out loopBlocks);
								if (loopTargets.Count == 1)
								{
									// With one exit, the body blocks become cb's children and cb's
									// last word is dropped from its own range.
									cb.OffsetEnd -= 4L;
									foreach (VMCodeBlock current in loopBlocks)
									{
										if (current.Index != cb.Index)
										{
											cb.Children.Add(current);
											Children.Remove(current);
										}
									}
									changed = true;
								}
								else
								{
									// No exits means the target lies at or before cb, so the range
									// runs from the target up to and including cb. The wrapper
									// replaces cb in slot i; cb is then added to the wrapper but
									// not removed again, since slot i no longer holds it.
									if (loopTargets.Count == 0)
									{
										VMCodeBlock doWhileBlock = new VMCodeBlock(cb.TargetCodeBlock.OffsetStart, cb.OffsetEnd);
										doWhileBlock.InhibitDisasm = true;
										doWhileBlock.Type = eVMCodeBlockType.eVMCBT_DoWhileBlock;
										cb.Type = eVMCodeBlockType.eVMCBT_DoWhileBlock;
										cb.OffsetEnd -= 4L;
										Children[i] = doWhileBlock;
										foreach (VMCodeBlock current2 in loopBlocks)
										{
											doWhileBlock.Children.Add(current2);
											if (cb.Index != current2.Index)
											{
												Children.Remove(current2);
											}
										}
										changed = true;
									}
								}
								break;
							}
						case eVMCodeBlockType.eVMCBT_IfBlock:
							{
								List<VMCodeBlock> bodyBlocks = null;
								List<VMCodeBlock> bodyTargets = this.CollectBlocksInRange(Children, cb.OffsetEnd + 4L, cb.TargetCodeBlock.OffsetStart, out bodyBlocks);
								if (bodyTargets.Count == 1)
								{
									bool checkAnd = false;
									// An exit block exactly one 4-byte word long may close an
									// and-chain: the last body block must end with one fixed
									// instruction word, and each earlier body block's final branch
									// must land on the exit block.
									if ((bodyTargets[0].OffsetEnd - bodyTargets[0].OffsetStart) == 4L)
									{
										checkAnd = (VMB.ReadInt32((int)bodyBlocks[bodyBlocks.Count - 1].OffsetEnd) == -1241513982);
										int j = bodyBlocks.Count - 2;
										while (checkAnd)
										{
											if (j < 0)
											{
												break;
											}
											int instruction = VMB.ReadInt32((int)bodyBlocks[j].OffsetEnd);
											// Branch destination is the block's end offset plus
											// the decoded relative offset; the first block that
											// misses the exit block ends the check as false.
											checkAnd = ((int)bodyBlocks[j].OffsetEnd + ByteBuffer.DecodeBranchOffset(instruction) == bodyTargets[0].OffsetStart);
											j--;
										}
									}
									if (checkAnd)
									{
										// The and-block spans from cb's start to the start of the
										// exit block's target; cb, the body blocks and the exit
										// block all become normal children, and the and-block is
										// appended at the end of this list.
										VMCodeBlock andBlock = new VMCodeBlock(cb.OffsetStart, bodyTargets[0].TargetCodeBlock.OffsetStart);
										andBlock.InhibitDisasm = true;
										andBlock.Type = eVMCodeBlockType.eVMCBT_AndBlock;
										andBlock.Children.Add(cb);
										Children.Remove(cb);
										cb.Type = eVMCodeBlockType.eVMCBT_Normal;
										foreach (VMCodeBlock current3 in bodyBlocks)
										{
											if (current3.Index != cb.Index)
											{
												andBlock.Children.Add(current3);
												Children.Remove(current3);
												current3.Type = eVMCodeBlockType.eVMCBT_Normal;
											}
										}
										andBlock.Children.Add(bodyTargets[0]);
										Children.Remove(bodyTargets[0]);
										bodyTargets[0].Type = eVMCodeBlockType.eVMCBT_Normal;
										Children.Add(andBlock);
									}
									else
									{
										// The then-part runs from the word after cb up to cb's
										// target.
										VMCodeBlock thenBlock = new VMCodeBlock(cb.OffsetEnd + 4L, cb.TargetCodeBlock.OffsetStart);
										thenBlock.InhibitDisasm = true;
										thenBlock.Type = eVMCodeBlockType.eVMCBT_ThenBlock;
										
										foreach (VMCodeBlock current4 in bodyBlocks)
										{
											if (current4.Index != cb.Index)
											{
												thenBlock.Children.Add(current4);
												Children.Remove(current4);
											}
										}
										cb.Children.Add(thenBlock);
										// When the single exit is not cb's own target, the
										// then-part jumps past an else-part, which spans from cb's
										// target up to the exit block.
										if (bodyTargets[0].Index != cb.TargetCodeBlock.Index)
										{
											VMCodeBlock elseBlock = new VMCodeBlock(cb.TargetCodeBlock.OffsetStart, bodyTargets[0].OffsetStart);
											elseBlock.InhibitDisasm = true;
											elseBlock.Type = eVMCodeBlockType.eVMCBT_ElseBlock;
											List<VMCodeBlock> elseBlocks = null;
											this.CollectBlocksInRange(Children, cb.TargetCodeBlock.OffsetStart, bodyTargets[0].OffsetStart, out elseBlocks);
											foreach (VMCodeBlock current5 in elseBlocks)
											{
												if (current5.Index != cb.Index)
												{
													elseBlock.Children.Add(current5);
													Children.Remove(current5);
												}
											}
											cb.Children.Add(elseBlock);
										}
									}
									changed = true;
								}
								else
								{
									// Several exits make cb a switch. Case j runs from
									// caseHeads[j], minus its last 8 bytes, and takes the blocks
									// between caseStarts[j] and caseStarts[j + 1].
									if (bodyTargets.Count > 1)
									{
										cb.Type = eVMCodeBlockType.eVMCBT_SwitchBlock;
										List<VMCodeBlock> caseStarts = new List<VMCodeBlock>();
										List<VMCodeBlock> caseHeads = new List<VMCodeBlock>();
										caseStarts.Add(cb.TargetCodeBlock);
										// The first case head is a new block over cb's last two
										// words; cb itself is trimmed by 12 bytes, leaving the
										// switch operand.
										caseHeads.Add(new VMCodeBlock(cb.OffsetEnd - 8L, cb.OffsetEnd));
										cb.OffsetEnd -= 12L;
										foreach (VMCodeBlock current6 in bodyTargets)
										{
											caseStarts.Add(current6);
										}
										caseStarts.Add(bodyBlocks[bodyBlocks.Count - 1]);
										foreach (VMCodeBlock current7 in bodyBlocks)
										{
											caseHeads.Add(current7);
										}
										for (int j = 0; j < caseStarts.Count - 1; j++)
										{
											VMCodeBlock caseBlock = new VMCodeBlock(caseHeads[j].OffsetStart, caseHeads[j].OffsetEnd - 8L);
											caseBlock.Type = eVMCodeBlockType.eVMCBT_CaseBlock;
											caseBlock.TargetCodeBlock = caseHeads[j].TargetCodeBlock;
											Children.Remove(caseHeads[j]);
											List<VMCodeBlock> caseBlocks = null;
											this.CollectBlocksInRange(Children, caseStarts[j].OffsetStart, caseStarts[j + 1].OffsetStart, out caseBlocks);
											foreach (VMCodeBlock current8 in caseBlocks)
											{
												if (current8.Index != cb.Index)
												{
													caseBlock.Children.Add(current8);
													Children.Remove(current8);
												}
											}
											cb.Children.Add(caseBlock);
										}
										// After the cases, cb points at the last exit, whose start
										// skips its first word.
										cb.TargetCodeBlock = bodyTargets[bodyTargets.Count - 1];
										cb.TargetCodeBlock.OffsetStart += 4L;
										changed = true;
									}
									else
									{
										// No exits at all is read as a repeat: cb loses its last
										// 16 bytes, its target skips its first word, and the body
										// blocks become cb's children.
										cb.OffsetEnd -= 16L;
										cb.TargetCodeBlock.OffsetStart += 4L;
										cb.Type = eVMCodeBlockType.eVMCBT_RepeatBlock;
										foreach (VMCodeBlock current9 in bodyBlocks)
										{
											if (current9.Index != cb.Index)
											{
												cb.Children.Add(current9);
												Children.Remove(current9);
											}
										}
										changed = true;
									}
								}
								break;
							}
						case eVMCodeBlockType.eVMCBT_DoWhileBlock:
							{
								// A do-until of one block branches false back to its own start; it is
								// wrapped as the do-while above is. A repeat's body branches true, and
								// the repeat is its loop.
								if (this.Type != eVMCodeBlockType.eVMCBT_DoWhileBlock && (AssignOperator)ByteBuffer.ExtractHighByte(VMB.ReadInt32((int)cb.OffsetEnd)) == AssignOperator.BranchFalse)
								{
									// The wrapper covers the same range and holds cb as its only
									// child. On a later pass it is recursed into with itself as
									// parent, and the parent-type check stops a second wrap.
									VMCodeBlock doWhileBlock = new VMCodeBlock(cb.OffsetStart, cb.OffsetEnd);
									doWhileBlock.InhibitDisasm = true;
									doWhileBlock.Type = eVMCodeBlockType.eVMCBT_DoWhileBlock;
									doWhileBlock.Children.Add(cb);
									Children[i] = doWhileBlock;
									changed = true;
								}
								break;
							}
					}
				}
				i++;
			}
		}

		/// <summary>
		/// Sets the block type on VMJS, writes the block type and its disassembly as // lines, then
		/// decodes the same range into statements. Decoding can push expressions on VMJS.VMStack,
		/// which the structure cases below pop as conditions, switch values, case labels and repeat
		/// counts, so blocks must be emitted in tree order.
		/// </summary>
		private void EmitBlock(VM2JS VMJS, StringBuilder sb)
		{
			VMJS.Type = this.Type;
			int j = 0;
			if (!this.InhibitDisasm)
			{
				sb.AppendFormat("//{0}", this.Type);
				sb.AppendLine();
				MemoryStream stream = new MemoryStream();
				TextWriter w = new StreamWriter(stream);
				j = (int)this.OffsetStart;
				while ((long)j <= this.OffsetEnd)
				{
					j = GML2VM.DisassembleInstruction(VMB, j, w);
				}
				w.Flush();
				stream.Seek(0L, SeekOrigin.Begin);
				StreamReader sr = new StreamReader(stream);
				for (string text2 = sr.ReadLine(); text2 != null; text2 = sr.ReadLine())
				{
					sb.AppendFormat("//{0}", text2);
					sb.AppendLine();
				}
				j = (int)this.OffsetStart;
				while ((long)j <= this.OffsetEnd)
				{
					j = VMJS.DecodeInstruction(j, sb);
				}
				// A forward branch to the block recorded as the current loop's end is printed as a
				// break.
				if (this.Type == eVMCodeBlockType.eVMCBT_ForwardBlock && this.TargetCodeBlock == VMJS.LoopEnd)
				{
					sb.AppendLine("break;");
				}
			}
			// Children are printed into a separate builder and then copied in with one extra tab
			// per line.
			if (this.Children.Count > 0)
			{
				StringBuilder stringBuilder = new StringBuilder();
				switch (this.Type)
				{
					case eVMCodeBlockType.eVMCBT_IfBlock:
						sb.AppendLine("{");
						this.Children[0].EmitBlock(VMJS, stringBuilder);
						VMCodeBlock.AppendIndented(sb, stringBuilder);
						if (this.Children.Count > 1)
						{
							sb.AppendLine("} else {");
							// Cleared so the then-text already copied is not written a second
							// time.
							stringBuilder.Length = 0;
							this.Children[1].EmitBlock(VMJS, stringBuilder);
							VMCodeBlock.AppendIndented(sb, stringBuilder);
						}
						sb.AppendLine("}");
						return;
					case eVMCodeBlockType.eVMCBT_WhileBlock:
						sb.AppendFormat("while( {0} ) {{", VMJS.VMStack.Pop());
						sb.AppendLine();
						// The outer loop end is saved and restored around the body, so a break
						// inside a nested loop refers to its own loop.
						VMCodeBlock loopEnd = VMJS.LoopEnd;
						VMJS.LoopEnd = this.TargetCodeBlock;
						IEnumerator<VMCodeBlock> enumerator2;
						enumerator2 = this.Children.GetEnumerator();
						while (enumerator2.MoveNext())
						{
							enumerator2.Current.EmitBlock(VMJS, stringBuilder);
						}
						VMJS.LoopEnd = loopEnd;
						VMCodeBlock.AppendIndented(sb, stringBuilder);
						sb.AppendLine("}");
						return;
					case eVMCodeBlockType.eVMCBT_DoWhileBlock:
						sb.AppendLine("do {");
						enumerator2 = this.Children.GetEnumerator();
						while (enumerator2.MoveNext())
						{
							enumerator2.Current.EmitBlock(VMJS, stringBuilder);
						}
						VMCodeBlock.AppendIndented(sb, stringBuilder);
						// The popped condition is written negated in the closing while.
						sb.AppendFormat("}} while( !{0} );", VMJS.VMStack.Pop());
						sb.AppendLine();
						return;
					case eVMCodeBlockType.eVMCBT_SwitchBlock:
						sb.AppendFormat("switch( {0} ) {{", VMJS.VMStack.Pop());
						sb.AppendLine();
						IEnumerator<VMCodeBlock> enumerator;
						enumerator = this.Children.GetEnumerator();
						while (enumerator.MoveNext())
						{
							VMCodeBlock current;
							current = enumerator.Current;
							stringBuilder.Length = 0;
							current.EmitBlock(VMJS, stringBuilder);
							VMCodeBlock.AppendIndented(sb, stringBuilder);
						}
						sb.AppendLine("}");
						return;
					case eVMCodeBlockType.eVMCBT_CaseBlock:
						// Each case pops its own label, in child order.
						sb.AppendFormat("case {0}: {{", VMJS.VMStack.Pop());
						sb.AppendLine();
						for (int h = 0; h < this.Children.Count; h++)
						{
							stringBuilder.Length = 0;
							this.Children[h].EmitBlock(VMJS, stringBuilder);
							VMCodeBlock.AppendIndented(sb, stringBuilder);
						}
						sb.AppendLine("} break;");
						return;
					case eVMCodeBlockType.eVMCBT_RepeatBlock:
						// The popped value is used as the loop count and counted down to zero.
						sb.AppendFormat("for( var a={0}; a>0 ; --a) {{", VMJS.VMStack.Pop());
						sb.AppendLine();
						enumerator2 = this.Children.GetEnumerator();
						while (enumerator2.MoveNext())
						{
							enumerator2.Current.EmitBlock(VMJS, stringBuilder);
						}
						VMCodeBlock.AppendIndented(sb, stringBuilder);
						sb.AppendLine("}");
						return;
					default:
						enumerator2 = this.Children.GetEnumerator();
						while (enumerator2.MoveNext())
						{
							enumerator2.Current.EmitBlock(VMJS, stringBuilder);
						}
						VMCodeBlock.AppendIndented(sb, stringBuilder);
						break;
				}
			}
		}

		private static void AppendIndented(StringBuilder sb, StringBuilder sbLines)
		{
			VMCodeBlock.AppendPrefixed(sb, sbLines, "\t");
		}

		/// <summary>
		/// Copies sbLines line by line with the prefix in front; every copied line, the last
		/// included, ends with a newline.
		/// </summary>
		private static void AppendPrefixed(StringBuilder sb, StringBuilder sbLines, string prefix)
		{
			using (StringReader stringReader = new StringReader(sbLines.ToString()))
			{
				for (string text = stringReader.ReadLine(); text != null; text = stringReader.ReadLine())
				{
					sb.AppendFormat("{1}{0}", text, prefix);
					sb.AppendLine();
				}
			}
		}

		public void EmitFunction(string functionName, VM2JS vm2JS, StringBuilder sb)
		{
			// The body is a block labelled with the function's name, which exit breaks out of.
			sb.AppendFormat("function {0}( _inst ) {{ {0}: {{", functionName);
			sb.AppendLine();
			// The root block is written without extra indentation inside the labelled body.
			this.EmitBlock(vm2JS, sb);
			sb.AppendLine();
			sb.AppendLine("} }");
		}

		/// <summary>
		/// Header line gives index, type, child count, start and end as 8 hex digits, and the
		/// target's index or -1 when there is none. Own disassembly follows unless InhibitDisasm is
		/// set, then each child's text, indented by one more tab for each level of nesting.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat("block {2}({4}) [{5}]: {0:x8} - {1:x8} -> {3}", new object[]
			{
				this.OffsetStart,
				this.OffsetEnd,
				this.Index,
				(this.TargetCodeBlock != null) ? this.TargetCodeBlock.Index : -1,
				this.Type,
				this.Children.Count
			});
			stringBuilder.AppendLine();
			if (!this.InhibitDisasm)
			{
				MemoryStream stream = new MemoryStream();
				TextWriter w = new StreamWriter(stream);
				int j;
				j = (int)this.OffsetStart;
				while ((long)j <= this.OffsetEnd)
				{
					j = GML2VM.DisassembleInstruction(VMB, j, w);
				}
				w.Flush();
				stream.Seek(0L, SeekOrigin.Begin);
				StreamReader sr = new StreamReader(stream);
				for (string text = sr.ReadLine(); text != null; text = sr.ReadLine())
				{
					stringBuilder.AppendFormat("{0}", text);
					stringBuilder.AppendLine();
				}
			}
			foreach (VMCodeBlock current in this.Children)
			{
				using (StringReader stringReader = new StringReader(current.ToString()))
				{
					for (string text = stringReader.ReadLine(); text != null; text = stringReader.ReadLine())
					{
						stringBuilder.AppendFormat("\t{0}", text);
						stringBuilder.AppendLine();
					}
				}
			}
			return stringBuilder.ToString();
		}
	}
}
