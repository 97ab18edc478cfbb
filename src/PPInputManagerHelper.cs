/*
 * Component that the manager adds to its host object to run Sync.
 */
using UnityEngine;

public class PPInputManagerHelper : PPInputManager.Helper
{
}
