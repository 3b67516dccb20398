/*
 * Lists coupon chart rows using only the generic CustomList behavior.
 */
using static Chart;

public class CouponList : CustomList<CouponInfo>
{
}
