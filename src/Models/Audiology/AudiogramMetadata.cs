/*
 * Subject, clinician and creation date of a dataset, each nullable. Every constructor argument
 * defaults to null, so a reader without a value can leave it out.
 */
using System;

namespace DORRAVEL.Models.Audiology
{
    public class AudiogramMetadata
    {
        public readonly Name? ClinicianName;
        public readonly int? ClinicianId;
        public readonly Name? SubjectName;
        public readonly int? SubjectId;
        public readonly DateTime? CreatedDate;

        /// <summary>
        /// The arguments put the subject before the clinician, the reverse of the field order, so
        /// take care when passing them by position.
        /// </summary>
        public AudiogramMetadata(Name? subjectName = null,
            int? subjectId = null,
            Name? clinicianName = null,
            int? clinicianId = null,
            DateTime? createdDate = null)
        {
            ClinicianName = clinicianName;
            ClinicianId = clinicianId;
            SubjectName = subjectName;
            SubjectId = subjectId;
            CreatedDate = createdDate;
        }
    }
}
