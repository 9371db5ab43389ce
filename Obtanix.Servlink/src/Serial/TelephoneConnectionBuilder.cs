/*
 * Builds connections over a phone line by giving the base builder a TelephonePortBuilder for the
 * line and number; Reconfigure changes nothing.
 */
namespace Obtanix.Servlink.Serial
{
    class TelephoneConnectionBuilder : ConnectionBuilder
    {
        public TelephoneConnectionBuilder(string lineName, string phoneNumber, SessionStatusDispatcher statusDispatcher)
            : base(new TelephonePortBuilder(lineName, phoneNumber, statusDispatcher), statusDispatcher)
        {
        }

        protected override void Reconfigure(IChannel channel)
        {
        }
    }
}
