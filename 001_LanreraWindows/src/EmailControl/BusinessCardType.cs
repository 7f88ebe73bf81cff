/*
 * Whether a business card is personal or belongs to a company.
 */
namespace Lanrera.Windows.EmailControl;

public enum BusinessCardType
{
    Personal,
    Company,
}
