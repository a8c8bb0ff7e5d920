/*
 * One requested relinking: in SourceFile, OriginalReference becomes NewReference.
 */
namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public record ChangeRecord(string SourceFile, Reference NewReference, Reference OriginalReference);
