/*
 * Carries one upload change as an event message: job, file, project, the changed property, its new
 * value and a message, each set once in the constructor.
 */
using System;

namespace DentalShareServiceInterface.Events
{
    [Serializable]
    public class UploadChange : IEventMessage
    {
        public readonly string JobKey;
        public readonly string Filename;
        public readonly string Project;
        public readonly string Property;
        /// <summary>
        /// Typed as object, so binary serialization also needs the runtime value to be
        /// serializable.
        /// </summary>
        public readonly object NewValue;
        public readonly string Message;

        public UploadChange(string jobKey, string filename, string project, string property, object newValue, string message)
        {
            JobKey = jobKey;
            Filename = filename;
            Project = project;
            Property = property;
            NewValue = newValue;
            Message = message;
        }
    }
}
