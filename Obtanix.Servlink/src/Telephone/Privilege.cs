/*
 * Monitor is bit 1 and Owner is bit 2, while None is 0.
 */
namespace Obtanix.Servlink.Telephone {
   public enum Privilege {
      None = 0,
      Monitor = 1 << 0,
      Owner = 1 << 1
   }
}
