/*
 * Holds optional subject and clinician names and ids plus a creation date read with an audiogram
 * file; any value may be null and none can change after construction.
 */
using System;

using DORRAVEL.Models.Audiology;

namespace DORRAVEL.InfoPredict.IO
{
    public class AudiogramFileMetadata
    {
        public readonly Name? ClinicianName;
        public readonly int? ClinicianId;
        public readonly Name? SubjectName;
        public readonly int? SubjectId;
        public readonly DateTime? CreatedDate;

        /// <summary>
        /// Parameters run subject first, then clinician, unlike the field order, so positional
        /// callers must follow this order.
        /// </summary>
        public AudiogramFileMetadata(Name? subjectName = null, 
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
