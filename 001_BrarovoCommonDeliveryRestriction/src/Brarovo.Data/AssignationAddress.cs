using System;

namespace Brarovo.Data
{
    public class AssignationAddress
    {
        /// <summary>
        /// The whole address in one line, as it is geocoded.
        /// </summary>
        public string Raw { get; set; }

        public string City { get; set; }

        public string Street { get; set; }

        public Guid? StreetId { get; set; }

        public string House { get; set; }

        public string Building { get; set; }

        public string Index { get; set; }

        /// <summary>
        /// The messages that name the address show this.
        /// </summary>
        public override string ToString()
        {
            return Raw;
        }
    }
}
