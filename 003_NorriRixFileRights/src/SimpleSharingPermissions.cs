/*
 * Named access-mask values for share permissions, declared as flags.
 */
using System;

namespace NorriRix.FileRights
{
  [Flags]
  public enum SimpleSharingPermissions : int
  {
    Read = 1179817,
    ChangeRead = 1245631,
    Full = 2032127
  }
}
