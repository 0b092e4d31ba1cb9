/*
 * Stand-in for the native licence library netClx64, which can't be had here. It exports the two
 * entry points that Service1 imports on 64-bit Unix and always refuses: both return 0, and the
 * callers treat only 1 as success. It checks no licence file and unwraps no key.
 */

int cV_l_x64(unsigned char *h, int hs)
{
    return 0;
}

int unWpr_l_x64(unsigned char *k, int kl, unsigned char t, unsigned char *h, int hl)
{
    return 0;
}
