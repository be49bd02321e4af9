/*
 * Lists the kinds of member a runtime language binding exposes.
 */
namespace RuntimeCore;

public enum RuntimeLanguageMemberKind
{
    Function,
    Procedure,
    Statement,
    Type,
    Constant
}
