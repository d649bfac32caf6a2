namespace backstage.Models.Admin
{
    public static class Constant
    {
    }
}
