/*
 * Pairs a jump-list AutomaticDestination with a DateTime; both readonly fields are set once in the
 * constructor and exposed through get-only properties.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
  public class AutomaticDestinationWithTimestamp
  {
    private readonly AutomaticDestination automaticDestination;
    private readonly DateTime timestamp;

    public AutomaticDestination AutomaticDestination => automaticDestination;

    public DateTime Timestamp => timestamp;

    public AutomaticDestinationWithTimestamp(
      AutomaticDestination automaticDestination,
      DateTime timestamp)
    {
      this.automaticDestination = automaticDestination;
      this.timestamp = timestamp;
    }
  }
}
