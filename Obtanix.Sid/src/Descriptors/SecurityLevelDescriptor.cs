/*
 * Holds one security level from a SID file as a level number paired with a display name. The
 * number is fixed by the constructor, while the name can be changed afterwards. ToString returns
 * the name, so any text display of the object shows the level name rather than the type.
 */
namespace Obtanix.Sid.Descriptors
{
   /// <summary>
   /// Class describing the contents of a single Security Level in a ServiceLinkDA SID file.
   /// </summary>
   public class SecurityLevelDescriptor
   {
      private int _number;
      private string _name;

      /// <summary>
      /// Initializes a new instance of the SecurityLevelDescriptor class.
      /// </summary>
      /// <param name="number">The level number.</param>
      /// <param name="name">The name of the level.</param>
      public SecurityLevelDescriptor(int number, string name)
      {
         _number = number;
         _name = name;
      }

      /// <summary>
      /// Gets the level (number) represented by this level descriptor.
      /// </summary>
      public int Number
      {
         get { return _number; }
      }

      /// <summary>
      /// Gets or sets the name of this security level.
      /// </summary>
      public string Name
      {
         get { return _name; }
         set { _name = value; }
      }

      /// <summary>
      /// Returns a string describing this descriptor.
      /// </summary>
      /// <returns>The name of the descriptor.</returns>
      public override string ToString()
      {
         // Returns null when the descriptor was built with a null name.
         return Name;
      }
   }
}
