/*
 * Two choices: SimpleFile has value 0 and ReplaceInFile has value 1.
 */
namespace MeltaVel.Core.Enums;

public enum UsernameConfigType {
    SimpleFile,
    ReplaceInFile
}
