/*
 * Holds what a page shows about itself: a flag for showing it, the users tied to the page, its
 * dates, and its terms, language, departments and locations.
 */
using System;
using System.Collections.Generic;
using Meldevia365.BLL.Models;

namespace Branding.BLL.Models
{
    public class PageInfo
    {
        public bool ShowPageinfo { get; set; }
        public MeldeviaUser MeldeviaUser { get; set; }
        public DateTime ModifiedDate { get; set; }
        public MeldeviaUser ContactPerson { get; set; }
        public MeldeviaUser Author { get; set; }
        public DateTime NewsDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime AuditDate { get; set; }
        /// <summary>
        /// The three lists start empty, so callers can enumerate them without a null check unless
        /// someone assigns null; unset dates stay DateTime.MinValue.
        /// </summary>
        public List<string> Terms { get; set; } = new List<string>();
        public string Language { get; set; }
        public List<string> Departments { get; set; } = new List<string>();
        public List<string> Locations { get; set; } = new List<string>();
    }
}
