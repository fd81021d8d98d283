/*
 * Marker for the event messages of the service: keep-alive, module status, job changes, errors,
 * progress and queue changes all implement it.
 */


namespace DentalShareServiceInterface.Events
{
  //-----------------------------------------------------------

  /// <summary>
  /// An event message about the running service or its uploads; it has no members.
  /// </summary>
  public interface IEventMessage
  {
  }

  //-----------------------------------------------------------
}
