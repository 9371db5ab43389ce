/*
 * Function parameter descriptor that also exposes the parameter descriptor used to invoke it.
 */
namespace Obtanix.Sid.Descriptors
{
  public interface IFunctionDescriptor : IParameterDescriptor
  {
    ParameterDescriptor InvokeParameterDescriptor { get; }
  }
}
