/* Stand-in for the TEF library CliSiTef (CliSiTef32I.dll / CliSiTef64I.dll; Mono loads
 * libCliSiTef32I.so / libCliSiTef64I.so). The real library drives a PIN pad and a TEF server;
 * this one walks a small dialogue built from the function, the value and the operator's answers:
 *   sale (any function but 110 and 200): menu (21) 1 debit, 2 credit, 3 digital wallet;
 *     card: message (1), for credit the number of instalments (30); wallet: QR code (50, ten times),
 *     then its removal (51);
 *   cancellation (200): supervisor code (30);
 *   management (110): menu (21) 1 communication test, 2 reprint;
 * then one result field per call (command 0, TipoCampo 100, 105, 121, 122, ...) and 0 at the end.
 * Continua -1 ends the dialogue with -2; Continua 1 goes back to the first step. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

enum { MENU, CARTAO, PARCELAS, QRCODE, QRREMOVIDO, SUPERVISOR, RESULTADO };

static int configurado, ativo, funcao, passo, apresentado, opcao, parcelas, campo, nsu, espera;
static char valor[32], cupom[32], data[16], hora[16];

int ConfiguraIntSiTefInterativoEx(const char *ip, const char *loja, const char *terminal,
                                  const char *reservado, const char *adicionais)
{
    configurado = 0;
    if (!ip || !*ip) return 1;
    if (!loja || !*loja) return 2;
    if (!terminal || !*terminal) return 3;
    configurado = 1;
    return 0;
}

int IniciaFuncaoSiTefInterativo(int f, const char *v, const char *c, const char *d, const char *h,
                                const char *operador, const char *adicionais)
{
    if (!configurado) return -1;
    funcao = f;
    snprintf(valor, sizeof valor, "%s", v ? v : "");
    snprintf(cupom, sizeof cupom, "%s", c ? c : "");
    snprintf(data, sizeof data, "%s", d ? d : "");
    snprintf(hora, sizeof hora, "%s", h ? h : "");
    ativo = 1; apresentado = 0; opcao = 0; parcelas = 1; campo = 0; espera = 0; nsu++;
    passo = funcao == 200 ? SUPERVISOR : MENU;
    return 10000;
}

/* Puts a step on the buffer; its answer comes with the next call. */
static int mostra(int *comando, char *buffer, int tam, int cmd, const char *texto)
{
    *comando = cmd;
    snprintf(buffer, tam, "%s", texto);
    apresentado = 1;
    return 10000;
}

static const char *descricao(void)
{
    static char d[48];
    if (funcao == 200) return "CANCELAMENTO";
    if (funcao == 110) return opcao == 1 ? "TESTE DE COMUNICACAO" : "REIMPRESSAO";
    if (opcao == 1) return "VENDA DEBITO A VISTA";
    if (opcao == 3) return "CARTEIRA DIGITAL";
    if (parcelas == 1) return "VENDA CREDITO A VISTA";
    snprintf(d, sizeof d, "VENDA CREDITO %d PARCELAS", parcelas);
    return d;
}

static void resultado(char *buffer, int tam, int tipo)
{
    switch (tipo) {
    case 100: snprintf(buffer, tam, "%s", opcao == 1 ? "0100" : opcao == 3 ? "9900" : parcelas > 1 ? "0203" : "0200"); break;
    case 105: snprintf(buffer, tam, "%s%s", data, hora); break;
    case 121:
    case 122:
        snprintf(buffer, tam, "%s\n%s\nVALOR R$ %s\nCUPOM %s\nNSU %06d",
                 tipo == 121 ? "VIA CLIENTE" : "VIA ESTABELECIMENTO", descricao(), valor, cupom, nsu);
        break;
    case 123: snprintf(buffer, tam, "%s", funcao == 110 ? "04" : "00"); break;
    case 131: snprintf(buffer, tam, "00005"); break;
    case 132: snprintf(buffer, tam, "%s", opcao == 1 ? "20002" : "00001"); break;
    case 133: snprintf(buffer, tam, "%06d", nsu); break;
    case 134: snprintf(buffer, tam, "%09d", 100000000 + nsu); break;
    case 545: snprintf(buffer, tam, "01"); break;
    case 546: snprintf(buffer, tam, "00"); break;
    }
}

int ContinuaFuncaoSiTefInterativo(int *comando, int64_t *tipoCampo, short *tamMinimo, short *tamMaximo,
                                  char *buffer, int tamBuffer, int continua)
{
    static const int cartao[] = {100, 105, 121, 122, 123, 131, 132, 133, 134, 0};
    static const int carteira[] = {100, 105, 121, 122, 123, 131, 133, 134, 545, 546, 0};
    static const int cancelamento[] = {105, 121, 122, 123, 131, 132, 133, 134, 0};
    static const int gerencial[] = {105, 121, 122, 123, 0};
    char resposta[64];
    int n;

    snprintf(resposta, sizeof resposta, "%.*s", tamBuffer, buffer);
    n = atoi(resposta);
    *comando = 0; *tipoCampo = -1; *tamMinimo = 0; *tamMaximo = 0;
    buffer[0] = 0;
    if (!ativo) return -9;
    if (continua == -1) { ativo = 0; return -2; }
    if (continua == 1) { passo = funcao == 200 ? SUPERVISOR : MENU; apresentado = 0; }

    for (;;) {
        switch (passo) {
        case MENU:
            if (apresentado && n >= 1 && n <= (funcao == 110 ? 2 : 3)) {
                opcao = n; apresentado = 0;
                passo = funcao == 110 ? RESULTADO : opcao == 3 ? QRCODE : CARTAO;
                break;
            }
            return mostra(comando, buffer, tamBuffer, 21, funcao == 110
                ? "1:Teste de Comunicacao;2:Reimpressao do Ultimo Comprovante;"
                : "1:Cartao de Debito;2:Cartao de Credito;3:Carteira Digital;");
        case CARTAO:
            if (apresentado) { apresentado = 0; passo = opcao == 2 ? PARCELAS : RESULTADO; break; }
            return mostra(comando, buffer, tamBuffer, 1, "Insira ou passe o cartao");
        case PARCELAS:
            if (apresentado && n >= 1 && n <= 12) { parcelas = n; apresentado = 0; passo = RESULTADO; break; }
            *tamMinimo = 1; *tamMaximo = 2;
            return mostra(comando, buffer, tamBuffer, 30, "Digite o numero de parcelas (1 a 12)");
        case QRCODE: /* shown again for 10 calls while the customer "pays" */
            if (apresentado && ++espera >= 10) { apresentado = 0; passo = QRREMOVIDO; break; }
            {
                char qr[128];
                snprintf(qr, sizeof qr, "PAGAMENTO CARTEIRA DIGITAL VALOR %s CUPOM %s", valor, cupom);
                return mostra(comando, buffer, tamBuffer, 50, qr);
            }
        case QRREMOVIDO:
            if (apresentado) { apresentado = 0; passo = RESULTADO; break; }
            return mostra(comando, buffer, tamBuffer, 51, "Pagamento recebido pela carteira digital");
        case SUPERVISOR:
            if (apresentado && resposta[0]) { apresentado = 0; passo = RESULTADO; break; }
            *tamMinimo = 1; *tamMaximo = 6;
            return mostra(comando, buffer, tamBuffer, 30, "Digite o codigo do supervisor");
        default: {
            const int *lista = funcao == 200 ? cancelamento : funcao == 110 ? gerencial
                             : opcao == 3 ? carteira : cartao;
            if (!lista[campo]) { ativo = 0; return 0; }
            *tipoCampo = lista[campo++];
            resultado(buffer, tamBuffer, (int)*tipoCampo);
            return 10000;
        }
        }
    }
}

int FinalizaFuncaoSiTefInterativo(short confirma, const char *cupomFiscal, const char *dataFiscal,
                                  const char *horaFiscal, const char *adicionais)
{
    return 0;
}
