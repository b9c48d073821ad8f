/*
 * Three activity states; Idle is value 0, so it is the default.
 */
namespace MeltaVel.Core.Models;

public enum UserActivityType
{

    Idle,
    Playing,
    Installing

    
 }
