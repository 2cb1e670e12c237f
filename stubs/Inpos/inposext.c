/* Plain stand-in for the register vendor's native library (inposext.dll), built as libinposext.so.
 * No device is behind it: it holds one simulated register for the life of the process, which the
 * bridge reaches both directly (inposext_add_sale_item, inposext_section_data,
 * inposext_current_slip_no) and through the managed stand-in InposExt.cs. Whatever the register
 * would print (receipts, reports) goes to standard error. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* The values of InposExtError, InposEcrState, InposEcrSaleState and PaymentType in InposExt.cs. */
enum { E_SUCCESS, E_COMMUNICATION, E_NOT_RESPONDING, E_INVALID_STATE, E_INVALID_PARAMETER, E_UNDEFINED_SECTION };
enum { S_UNKNOWN, S_IDLE, S_NEED_LOGIN, S_NEED_Z, S_SALE_BEGIN };
enum { PAY_CASH, PAY_CARD, PAY_OTHER };

typedef struct { uint64_t totalAmount, amountToPay; } totals_t;
typedef struct { char name[97]; uint64_t price, discount, amount; uint32_t mult; uint8_t section; } line_t;

static const char *sections[] = { 0, "GIDA %1", "GIDA %10", "GENEL %20" };
static const char *pay_names[] = { "NAKİT", "KREDİ KARTI", "DİĞER" };

static int connected, active, state = S_NEED_LOGIN;
static char sicil[64], detail[160];
static uint32_t slip_no = 1, z_no = 1, z_count;
static uint64_t z_total;
static line_t lines[256];
static int nlines;
static totals_t totals;
static uint64_t paid[3];

static int fail(int err, const char *what)
{
    snprintf(detail, sizeof detail, "%s", what);
    return err;
}

static int need(int st)
{
    if (!connected || !active) return fail(E_COMMUNICATION, "cihaz bağlı değil");
    if (st != S_UNKNOWN && state != st) return fail(E_INVALID_STATE, "cihaz bu işlem için uygun ekranda değil");
    return E_SUCCESS;
}

static int undefined_section(uint8_t no) { return no >= sizeof sections / sizeof *sections || !sections[no]; }

static int bad_pay_type(int type) { return type < PAY_CASH || type > PAY_OTHER; }

static void drop_sale(void)
{
    nlines = 0;
    memset(&totals, 0, sizeof totals);
    memset(paid, 0, sizeof paid);
    state = S_IDLE;
}

static void money(const char *label, uint64_t kurus)
{
    fprintf(stderr, "  %-28s %8llu,%02llu\n", label, (unsigned long long)(kurus / 100), (unsigned long long)(kurus % 100));
}

int inposext_initialize(const char *s)
{
    if (!s || !*s) return fail(E_COMMUNICATION, "sicil boş: cihaz cevap vermedi");
    snprintf(sicil, sizeof sicil, "%s", s);
    connected = 1;
    return E_SUCCESS;
}

int inposext_set_active_device(const char *s)
{
    if (!connected) return fail(E_COMMUNICATION, "cihaz bağlı değil");
    if (!s || strcmp(s, sicil) != 0) return fail(E_INVALID_PARAMETER, "bu sicilde cihaz yok");
    active = 1;
    return E_SUCCESS;
}

void inposext_close_all(void) { connected = active = 0; }

int inposext_ecr_state(uint32_t timeout, int *st)
{
    int err = need(S_UNKNOWN);
    *st = err == E_SUCCESS ? state : S_UNKNOWN;
    return err;
}

int inposext_login(uint32_t timeout)
{
    int err = need(S_NEED_LOGIN);
    if (err == E_SUCCESS) state = S_IDLE;
    return err;
}

int inposext_start_sale(uint32_t timeout)
{
    int err = need(S_IDLE);
    if (err == E_SUCCESS) { drop_sale(); state = S_SALE_BEGIN; }
    return err;
}

int inposext_cancel_sale(uint32_t timeout)
{
    int err = need(S_UNKNOWN);
    if (err != E_SUCCESS || state != S_SALE_BEGIN) return err;
    fprintf(stderr, "---- SATIŞ İPTAL (%d kalem) ----\n", nlines);
    drop_sale();
    return E_SUCCESS;
}

/* The 128-byte item: price u64 at 0, multiplier u32 at 8, rate at 12, discount u64 at 16,
 * name at 24, section at 121, unit at 124. */
int inposext_add_sale_item(uint32_t timeout, const uint8_t *item, totals_t *out)
{
    int err = need(S_SALE_BEGIN);
    if (err != E_SUCCESS) return err;
    line_t l;
    memcpy(&l.price, item, 8);
    memcpy(&l.mult, item + 8, 4);
    memcpy(&l.discount, item + 16, 8);
    memcpy(l.name, item + 24, 96);
    l.name[96] = 0;
    l.section = item[121];
    if (undefined_section(l.section)) return fail(E_UNDEFINED_SECTION, "kısım tanımlı değil");
    uint64_t gross = (l.price * l.mult + 500) / 1000;
    if (l.mult == 0 || l.discount > gross || nlines == 256) return fail(E_INVALID_PARAMETER, "kalem geçersiz (adet, indirim ya da kalem sayısı)");
    l.amount = gross - l.discount;
    lines[nlines++] = l;
    totals.totalAmount += l.amount;
    totals.amountToPay += l.amount;
    *out = totals;
    return E_SUCCESS;
}

int inposext_section_data(uint32_t timeout, uint8_t *item)
{
    int err = need(S_UNKNOWN);
    if (err != E_SUCCESS) return err;
    uint8_t no = item[121];
    if (undefined_section(no)) return fail(E_UNDEFINED_SECTION, "kısım tanımlı değil");
    memset(item, 0, 121);
    memset(item + 124, 0, 4); /* price 0, unit piece */
    strcpy((char *)item + 24, sections[no]);
    return E_SUCCESS;
}

int inposext_add_payment(int type, uint64_t amount)
{
    int err = need(S_SALE_BEGIN);
    if (err != E_SUCCESS) return err;
    if (bad_pay_type(type) || amount == 0 || amount > totals.amountToPay)
        return fail(E_INVALID_PARAMETER, "ödeme geçersiz ya da ödenecek tutardan büyük");
    paid[type] += amount;
    totals.amountToPay -= amount;
    return E_SUCCESS;
}

/* Pays what is left with the given type and prints the receipt. */
int inposext_end_sale(int type)
{
    int err = need(S_SALE_BEGIN);
    if (err != E_SUCCESS) return err;
    if (nlines == 0) return fail(E_INVALID_STATE, "satışta kalem yok");
    if (bad_pay_type(type)) return fail(E_INVALID_PARAMETER, "ödeme türü geçersiz");
    paid[type] += totals.amountToPay;
    slip_no++;
    fprintf(stderr, "---- FİŞ NO: %u  Z NO: %u  (%s) ----\n", slip_no, z_no, sicil);
    for (int i = 0; i < nlines; i++)
    {
        fprintf(stderr, "  %s  %u,%03u x  kısım %s\n", lines[i].name, lines[i].mult / 1000, lines[i].mult % 1000, sections[lines[i].section]);
        money("", lines[i].amount + lines[i].discount);
        if (lines[i].discount) money("İNDİRİM", lines[i].discount);
    }
    money("TOPLAM", totals.totalAmount);
    for (int t = PAY_CASH; t <= PAY_OTHER; t++)
        if (paid[t]) money(pay_names[t], paid[t]);
    z_count++;
    z_total += totals.totalAmount;
    drop_sale();
    return E_SUCCESS;
}

int inposext_ecr_sale_state(uint32_t timeout, int *st, int *sale_st)
{
    *sale_st = 0;
    return inposext_ecr_state(timeout, st);
}

int inposext_current_slip_no(uint32_t timeout, uint32_t *no)
{
    int err = need(S_UNKNOWN);
    if (err == E_SUCCESS) *no = slip_no;
    return err;
}

int inposext_current_z(uint32_t timeout, uint32_t *no)
{
    int err = need(S_UNKNOWN);
    if (err == E_SUCCESS) *no = z_no;
    return err;
}

static int report(const char *type)
{
    int err = need(S_IDLE);
    if (err != E_SUCCESS) return err;
    fprintf(stderr, "---- %s RAPORU  Z NO: %u  SON FİŞ: %u ----\n  %u fiş\n", type, z_no, slip_no, z_count);
    money("TOPLAM", z_total);
    return E_SUCCESS;
}

int inposext_x_report(void) { return report("X"); }

int inposext_z_report(void)
{
    int err = report("Z");
    if (err != E_SUCCESS) return err;
    z_no++;
    z_count = 0;
    z_total = 0;
    return E_SUCCESS;
}

const char *inposext_error_detail(void) { return detail; }
