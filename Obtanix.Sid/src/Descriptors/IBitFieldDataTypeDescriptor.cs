/*
 * Descriptor for a field packed inside a base parameter's value: it extracts the field from the
 * base text, inserts an edited field back into it, and validates full or partial input, optionally
 * against limits.
 */
namespace Obtanix.Sid.Descriptors
{
  public interface IBitFieldDataTypeDescriptor : IDataTypeDescriptor
  {
    IBitFieldDataTypeDescriptor CreateCopy(ParameterName baseParameterName);
    string ExtractFieldValue(TextValue baseValue);
    TextValue InsertFieldValue(TextValue fieldValue, TextValue baseValue);
    ParameterName BaseParameterName { get; }
    bool IsValidValue(TextValue inputValue);
    bool IsValidPartialValue(TextValue inputValue);
    bool IsValidValue(TextValue inputValue, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum);
  }
}
